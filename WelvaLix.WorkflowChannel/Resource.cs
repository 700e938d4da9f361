/*
 * Holds one stored resource's descriptive data, body and addresses as settable properties with no
 * logic of their own; any property may be left null or default.
 */
using System;

namespace WelvaLix.WorkflowChannel
{
    public class Resource
    {
        public string Name { get; set; }
        public string ContentType { get; set; }
        public Int64 Length { get; set; }
        public dynamic Body { get; set; }
        public DateTime LastModifiedUtc { get; set; }
        public System.Collections.Specialized.NameValueCollection Metadata { get; set; }
        public Uri Uri { get; set; }
        public Uri Via { get; set; }
    }
}
