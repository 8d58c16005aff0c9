// Stand-in for SuperSocket.SocketBase (not served by any registry): only what SensorHub calls.
namespace SuperSocket.SocketBase.Command
{
    public abstract class CommandBase<TAppSession, TRequestInfo>
    {
        public virtual string Name => GetType().Name;

        public abstract void ExecuteCommand(TAppSession session, TRequestInfo requestInfo);
    }
}
