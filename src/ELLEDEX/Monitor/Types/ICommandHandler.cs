namespace ELLEDEX.Monitor.Types
{
    public interface ICommandHandler
    {
        /// <summary>
        /// Results go through commandService rather than being returned.
        /// </summary>
        void Handle(Request request, ICommandService commandService);
    }
}
