namespace ZenriVik.Tray
{
    /// <summary>
    /// Remembers whether the user has been told that the service stopped answering, so each
    /// change is announced once: the first failure after a good poll, and the first success after
    /// that.
    /// </summary>
    internal sealed class ServiceLiveness
    {
        private bool downAnnounced;

        public bool RecordSuccess()
        {
            if (!downAnnounced) return false;
            downAnnounced = false;
            return true;
        }

        public bool RecordFailure()
        {
            if (downAnnounced) return false;
            downAnnounced = true;
            return true;
        }
    }
}
