using System.IO;
using System.Windows;
using System.Windows.Documents;
using Ixdalin.Ddm.Framework;
using Ixdalin.Ddm.Logger;

namespace Ixdalin.Ddm.ViewModel.Ui
{
    /// <summary>
    /// The EULA, its second part and the data privacy statement: RTF files in the program's Eula
    /// folder, read into the documents that the EULA views show.
    /// </summary>
    public class EulaData
    {
        public FlowDocument EulaDocument { get; set; }

        public FlowDocument EulaItDocument { get; set; }

        public FlowDocument DataPrivacyDocument { get; set; }

        public string EulaFilePath
        {
            get { return Constants.EulaFilePath; }
        }

        public string DataPrivacyFilePath
        {
            get { return Path.Combine(Path.GetDirectoryName(Constants.EulaFilePath), "DataPrivacy.rtf"); }
        }

        /// <summary>
        /// Loads the RTF file into the document; a missing file leaves it empty.
        /// </summary>
        public void ReadDocument(string filePath, FlowDocument document)
        {
            if (!File.Exists(filePath))
            {
                LogManager.GetInstance().WriteLog("EULA document missing - " + filePath, LogLevelStates.Error);
                return;
            }

            using (var stream = File.OpenRead(filePath))
            {
                new TextRange(document.ContentStart, document.ContentEnd).Load(stream, DataFormats.Rtf);
            }
        }
    }
}
