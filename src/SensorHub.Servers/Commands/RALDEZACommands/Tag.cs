/*
 * Base of parsed TAGs; getTags stores the matched eight-digit OID in Oid.
 */
namespace SensorHub.Servers.Commands.RALDEZACommands
{
    public abstract class Tag
    {
        public string Oid { get; set; }
    }
}
