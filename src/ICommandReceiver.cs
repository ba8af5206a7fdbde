/*
 * Callback that runs an incoming command and returns its result.
 */
namespace POPsServiceClient
{
    public interface ICommandReceiver
    {
        object CommandReceived(string commandName, object[] commandData, string senderAddress);
    }
}
