/*
 * Names three edit modes with fixed numeric values, from standard to single-click.
 */
namespace Belnolia.Client.Controls
{
    #region Enums

    public enum BelnoliaDataGridEditMode
    {
        Standard = 0,
        SingleClick = 1,
        SingleClickWhenSelected = 2
    }

    #endregion Enums
}
