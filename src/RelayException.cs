using System;

namespace RemoteWorkspace
{
    // The server could not be reached or refused a call. Message (call and status) goes to
    // agent.log; Detail is the sentence shown to the user.
    public sealed class RelayException : Exception
    {
        public RelayException(string message, int status, string detail) : base(message)
        {
            Status = status;
            Detail = detail;
        }

        // The HTTP status, or 0 when no answer came.
        public int Status { get; private set; }
        public string Detail { get; private set; }
    }
}
