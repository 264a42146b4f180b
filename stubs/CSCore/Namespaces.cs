// Stand-in for the CSCore audio library (namespaces). This is not CSCore: RALNERA only names
// these namespaces in using directives, so each holds one empty internal class to exist.
namespace CSCore.Streams
{
    internal static class StreamsStandIn
    {
    }
}

namespace CSCore.CoreAudioAPI
{
    internal static class CoreAudioApiStandIn
    {
    }
}
