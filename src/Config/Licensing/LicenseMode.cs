namespace DormeLor.Config.Licensing
{
    /// Licence state of the process (see LicenseService). The names go into JSON.
    public enum LicenseMode
    {
        Trial,
        Licensed,
        Demo,
    }
}
