using System.Threading.Tasks;

namespace RALNERA
{
    /// <summary>A sync conflict waiting for the user's answer, which completes CompletionSource.</summary>
    public class ConflictPromptRequest
    {
        public string StudentName { get; set; }
        public string LocalBaseMd5 { get; set; }
        public string ServerMd5 { get; set; }
        public TaskCompletionSource<ConflictResolution> CompletionSource { get; } = new TaskCompletionSource<ConflictResolution>();
    }
}
