/*
 * Lets an object raise internal messages, each named by an id and carrying any number of
 * parameters.
 */
namespace ObtaNo
{
	public interface BMInternalMessenger
	{
		event BMInternalMessageEvent BMInternalMessage;
	}

	public delegate void BMInternalMessageEvent(BMInternalMessenger sender, string messageId, params object[] parameters);
}
