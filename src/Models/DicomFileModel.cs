/*
 * Wraps an opened DICOM file so its tags can be read and changed, and keeps the folder and file
 * name it was read from. Reads and writes go straight to the file's dataset, so SetValue changes
 * that dataset in memory.
 */
using System.IO;
using Dicom;

namespace FastPACSAdmin.Models
{
    /// <summary>
    /// A DICOM file read for editing, with the folder and name it was read from.
    /// </summary>
    public class DicomFileModel
    {
        public DicomFileModel(DicomFile dicomFile)
        {
            DicomDataset = dicomFile.Dataset;
            OriginalDirectoryName = Path.GetDirectoryName(dicomFile.File.Name);
            OriginalFileName = Path.GetFileName(dicomFile.File.Name);
        }

        public DicomDataset DicomDataset { get; private set; }
        public string OriginalDirectoryName { get; private set; }
        public string OriginalFileName { get; private set; }

        public string GetValue(DicomTag tag)
        {
            return GetValue<string>(tag);
        }

        /// <summary>
        /// A missing tag gives default(T): null for a string, 0 for a number.
        /// </summary>
        public T GetValue<T>(DicomTag tag)
        {
            return DicomDataset.Get<T>(tag, default(T));
        }

        public void SetValue(DicomTag tag, string value)
        {
            DicomDataset.Add(tag, value);
        }
    }
}
