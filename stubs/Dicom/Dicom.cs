// Stand-in for the fo-dicom calls that FastPACSAdmin makes (fo-dicom is not served by any
// registry here). Reading and writing DICOM files is handed on to GDCM's C# bindings (libgdcm-cil).
using System;
using System.Globalization;
using System.IO;

namespace Dicom
{
    public class DicomTag
    {
        public static readonly DicomTag PatientName = new DicomTag(0x0010, 0x0010);
        public static readonly DicomTag PatientID = new DicomTag(0x0010, 0x0020);
        public static readonly DicomTag PatientBirthDate = new DicomTag(0x0010, 0x0030);
        public static readonly DicomTag ReferringPhysicianName = new DicomTag(0x0008, 0x0090);
        public static readonly DicomTag StudyDescription = new DicomTag(0x0008, 0x1030);
        public static readonly DicomTag SeriesInstanceUID = new DicomTag(0x0020, 0x000E);
        public static readonly DicomTag SeriesNumber = new DicomTag(0x0020, 0x0011);
        public static readonly DicomTag InstanceNumber = new DicomTag(0x0020, 0x0013);

        public DicomTag(ushort group, ushort element)
        {
            Group = group;
            Element = element;
        }

        public ushort Group { get; private set; }
        public ushort Element { get; private set; }

        public override bool Equals(object obj)
        {
            var other = obj as DicomTag;
            return !ReferenceEquals(other, null) && other.Group == Group && other.Element == Element;
        }

        public override int GetHashCode()
        {
            return (Group << 16) | Element;
        }

        public static bool operator ==(DicomTag a, DicomTag b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(DicomTag a, DicomTag b)
        {
            return !(a == b);
        }

        internal gdcm.Tag ToGdcm()
        {
            return new gdcm.Tag(Group, Element);
        }
    }

    public class DicomDataset
    {
        // The reader owns the file that GDCM read, so it is kept alive with it.
        private readonly gdcm.Reader reader;

        internal DicomDataset(gdcm.Reader reader)
        {
            this.reader = reader;
        }

        internal gdcm.File File
        {
            get { return reader.GetFile(); }
        }

        /// <summary>
        /// Sets the tag's value, replacing one already there; the VR comes from GDCM's dictionary.
        /// </summary>
        public DicomDataset Add(DicomTag tag, string value)
        {
            var anonymizer = new gdcm.Anonymizer();
            anonymizer.SetFile(File);
            if (!anonymizer.Replace(tag.ToGdcm(), value ?? string.Empty))
                throw new ArgumentException(string.Format("Tag ({0:x4},{1:x4}) cannot be set.", tag.Group, tag.Element));
            return this;
        }

        public T Get<T>(DicomTag tag, T defaultValue)
        {
            if (!File.GetDataSet().FindDataElement(tag.ToGdcm()))
                return defaultValue;
            var filter = new gdcm.StringFilter();
            filter.SetFile(File);
            var text = (filter.ToString(tag.ToGdcm()) ?? string.Empty).Trim(' ', '\0');
            if (text.Length == 0 && typeof(T) != typeof(string))
                return defaultValue;
            return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public class DicomFile
    {
        public DicomFile(DicomDataset dataset)
        {
            Dataset = dataset;
        }

        public DicomDataset Dataset { get; private set; }

        /// <summary>
        /// The file this was read from; null for a file not yet saved.
        /// </summary>
        public IO.FileReference File { get; private set; }

        public static DicomFile Open(string fileName)
        {
            var reader = new gdcm.Reader();
            reader.SetFileName(fileName);
            if (!reader.Read())
                throw new IOException("Not a readable DICOM file: " + fileName);
            return new DicomFile(new DicomDataset(reader)) { File = new IO.FileReference(fileName) };
        }

        public void Save(string fileName)
        {
            // GDCM aborts the process on a file it cannot open, so the file is opened here first.
            new FileStream(fileName, FileMode.Create).Dispose();
            var writer = new gdcm.Writer();
            writer.SetFile(Dataset.File);
            writer.SetFileName(fileName);
            if (!writer.Write())
                throw new IOException("Could not write DICOM file: " + fileName);
        }
    }
}

namespace Dicom.IO
{
    public class FileReference
    {
        public FileReference(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}
