/*
 * Builds an observable list that pairs the Wav and Mp3 recording extensions with labels translated
 * through ZENDAVOTranscriberSettingsEditor.Translate; the constructor fills it.
 */
using Belnolia;
using System.Collections.ObjectModel;

namespace Belnolia.Plugins
{
    public class TranscriberRecordingExtensionHelper : ObservableCollection<EnumHelper<TranscriberRecordingExtension>>
    {
        public TranscriberRecordingExtensionHelper()
        {
            // Insertion order sets list order, so Wav is the first entry.
            this.Add(new EnumHelper<TranscriberRecordingExtension>(TranscriberRecordingExtension.Wav, ZENDAVOTranscriberSettingsEditor.Translate("Wav")));
            this.Add(new EnumHelper<TranscriberRecordingExtension>(TranscriberRecordingExtension.Mp3, ZENDAVOTranscriberSettingsEditor.Translate("Mp3")));
        }
    }
}
