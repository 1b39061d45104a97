/*
 * Holds endpoint, key, version and deployment name as plain mutable settings.
 */
namespace Ixtevik.XitAssistant.Model
{
    public class GPTConfiguration
    {
        public string Endpoint { get; set; }
        public string Key { get; set; }
        public string Version { get; set; }
        public string DeploymentName { get; set; }
    }
}
