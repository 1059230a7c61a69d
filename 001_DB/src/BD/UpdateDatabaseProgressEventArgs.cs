using System;

namespace BD
{
    /// <summary>
    /// Progress of a company upgrade: Current steps done out of Total.
    /// </summary>
    public class UpdateDatabaseProgressEventArgs : EventArgs
    {
        public UpdateDatabaseProgressEventArgs(int total, int current)
        {
            Total = total;
            Current = current;
        }

        public int Total { get; private set; }

        public int Current { get; private set; }
    }
}
