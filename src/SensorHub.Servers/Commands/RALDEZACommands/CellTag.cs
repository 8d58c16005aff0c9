/*
 * Common.getTags fills Cell from the TAG's first value byte, 0 to 255.
 */
namespace SensorHub.Servers.Commands.RALDEZACommands
{
    //电池电量TAG(60000020)
    public class CellTag : Tag
    {
        public int Cell { get; set; }
    }
}
