/*
 * Shared base that turns a received Request into a Response by calling the configured
 * ICommandReceiver.
 */
using POPsServiceClient.Models;

namespace POPsServiceClient
{
    public abstract class ManagerBase
    {
        public ICommandReceiver CommandReceiver { get; set; }

        public ManagerBase(ICommandReceiver commandReceiver)
        {
            this.CommandReceiver = commandReceiver;
        }

        /// <summary>
        /// Any exception, including the one raised when CommandReceiver is null, sets
        /// CommandProcessError and leaves CommandResult null.
        /// </summary>
        protected Response ExecuteCommand(Request command)
        {
            Response response = new Response();

            try
            {
                object result = this.CommandReceiver.CommandReceived(command.CommandName, command.CommandData, command.SourceAddress);
                response.CommandResult = result;
            }
            catch (System.Exception)
            {
                response.CommandProcessError = true;
            }

            return response;
        }
    }
}
