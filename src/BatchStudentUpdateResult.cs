/*
 * Collects validation output; IsSuccess needs no errors and at least one update, and the service
 * sets SuccessCount only when every check passes.
 */
using System.Collections.Generic;
using System.Security.RightsManagement;

namespace RALNERA;

public class BatchStudentUpdateResult
{
    public int AllCount { get; set; }
    public int SuccessCount { get; set; }
    public List<BatchStudentUpdateItem> Updates { get; } = new();
    public List<BatchStudentUpdateError> Errors { get; } = new();

    public bool IsSuccess => Errors.Count == 0 && Updates.Count > 0;
}
