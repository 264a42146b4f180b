/*
 * One validation failure; row number 0 marks a problem not tied to a sheet row.
 */
using System.Windows;
using NPOI.SS.UserModel;

namespace RALNERA;

public class BatchStudentUpdateError
{
    public int RowNumber { get; set; }
    public string UUID { get; set; }
    public string StudentName { get; set; }
    public string Reason { get; set; }
}
