namespace DormeLor.Config.Licensing
{
    /// Behaviour without a licence.
    public enum TrialPolicy
    {
        /// 30-day unlimited trial, then demo.
        Days,
        /// Demo right away, no trial.
        DemoOnly,
    }
}
