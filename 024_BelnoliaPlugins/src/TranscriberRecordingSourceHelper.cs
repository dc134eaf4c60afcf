/*
 * Builds an observable list that pairs the Uri and Id recording sources with labels translated
 * through ZENDAVOTranscriberSettingsEditor.Translate; the constructor fills it.
 */
using Belnolia;
using System;
using System.Collections.ObjectModel;

namespace Belnolia.Plugins
{
    public class TranscriberRecordingSourceHelper : ObservableCollection<EnumHelper<TranscriberRecordingSource>>
    {
        public TranscriberRecordingSourceHelper()
        {
            // Insertion order sets list order, so Uri is the first entry.
            this.Add(new EnumHelper<TranscriberRecordingSource>(TranscriberRecordingSource.Uri, ZENDAVOTranscriberSettingsEditor.Translate("Uri")));
            this.Add(new EnumHelper<TranscriberRecordingSource>(TranscriberRecordingSource.Id, ZENDAVOTranscriberSettingsEditor.Translate("Id")));
        }
    }
}
