/*
 * Result of one command, returned to the sender as JSON.
 */
namespace POPsServiceClient.Models
{
    public class Response
    {
        public Response()
        {
        }

        public bool CommandProcessError { get; set; }
        public object CommandResult { get; set; }
    }
}
