/*
 * Carries all that ApnsSender needs for one notification to one device: token, environment, topic,
 * alert texts, deep-link data, collapse id and expiry.
 */
using System;

namespace DormeLor.Drivers.Output.Push
{
    // Jedna notifikace pro jedno zařízení.
    public sealed class PushMessage
    {
        public string Token;
        public string Environment;
        public string Topic;
        public string Title;
        public string Subtitle;
        public string Body;
        public string ThreadId;
        public string Server;
        public string AlarmId;
        public string CollapseId;
        public DateTime ExpiresUtc;
        public string Path = "/#alarms";
    }
}
