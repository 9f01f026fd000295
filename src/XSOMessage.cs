/*
 * Pairs a sender, target and command with a payload kept as JSON text.
 */
namespace XSOMediaManager
{
    class XSOMessage
    {
        public string sender { get; set; }
        public string target { get; set; }
        public string command { get; set; }
        public string jsonData { get; set; }
    }
}
