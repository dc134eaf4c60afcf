/*
 * Settings actions are flags, so Logout and ChangePassword combine as 3; post-login landing modes
 * are exclusive values.
 */
using System;

namespace Belnolia.Client
{
    [Flags]
    public enum UserSettingsAction
    {
        None = 0,
        Logout = 1,
        ChangePassword = 2
    }

    public enum PostLoginLanding
    {
        Default = 0,
        ForceCockpit = 1,
        ForceCockpitIfPageDefined = 2,
        DisableUntilNavigated = 3,
        HideUntilNavigated = 4
    }
}
