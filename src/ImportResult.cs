using System.Collections.ObjectModel;

namespace RALNERA
{
    /// <summary>Outcome of a roster import.</summary>
    public class ImportResult
    {
        public bool IsSuccess { get; set; }
        public ObservableCollection<Student> Students { get; set; }
        public int SuccessCount { get; set; }
        public int FailCount { get; set; }
        public string ErrorFilePath { get; set; }
    }

    /// <summary>A roster row that was not imported, and why; DoExcel.exportErrorData writes them.</summary>
    public class ImportErrorItem
    {
        public string ClassName { get; set; }
        public string StudentName { get; set; }
        public string PhotoName { get; set; }
        public string PhotoName2 { get; set; }
        public string SchoolID { get; set; }
        public string ClassID { get; set; }
        public string ErrorReason { get; set; }
    }
}
