/*
 * Supplies the program's static data: the texts given at construction, and a folder named TalraRex
 * under the system temp path, which is created when absent and returned as a full path.
 */
using System.IO;

namespace TalraRex
{
    using Container.StaticData;

    public class TalraRexStaticData : IStaticData
    {
        public TalraRexStaticData(TalraRexTexts texts)
        {
            this.Texts = texts;
        }

        public ITexts Texts { get; private set; }

        /// <summary>
        /// &lt;temp&gt;/TalraRex, made when missing.
        /// </summary>
        public string PrepareTemporaryDirectory()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "TalraRex")).FullName;
        }
    }
}
