/*
 * Holds one accepted template row: its Excel row number, canonical UUID, and the cleaned class,
 * name, photo-name, school and class-number texts.
 */
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace RALNERA;

public class BatchStudentUpdateItem
{
    public int RowNumber { get; set; }
    public string UUID { get; set; }
    public string ClassName { get; set; }
    public string StudentName { get; set; }
    public string PhotoName { get; set; }
    public string PhotoName2 { get; set; }
    public string SchoolID { get; set; }
    public string ClassID { get; set; }
}
