/*
 * Command message serialized to JSON for both transports; the empty constructor lets Json.NET
 * create instances when reading it back.
 */
namespace POPsServiceClient.Models
{
    public class Request
    {
        public Request(string commandName, object[] commandData, string sourceAddress)
        {
            this.CommandName = commandName;
            this.CommandData = commandData;
            this.SourceAddress = sourceAddress;
        }

        public Request()
        {
        }

        public string CommandName { get; set; }
        public object[] CommandData { get; set; }
        public string SourceAddress { get; set; }
    }
}
