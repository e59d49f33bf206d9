namespace teltaRa
{
    /// <summary>
    /// What the programming dialog hands back to MainWindow: the key in four parts and joined,
    /// the per-probe busy flags, the start request and the remember flag. A struct, so the
    /// dialog's field can be filled without creating it.
    /// </summary>
    public struct Probes_t
    {
        public string p1;
        public string p2;
        public string p3;
        public string p4;
        public string password;
        public bool[] probeInProcessing;
        public bool RequestToProgram;
        public bool RememberPassword;
    }
}
