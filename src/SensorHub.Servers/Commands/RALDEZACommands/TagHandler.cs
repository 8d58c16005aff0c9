/*
 * Base for Tag handlers: isThisTag decides whether a handler takes a parsed tag, and resolve then
 * processes it for a session.
 */
using System.Collections.Generic;

namespace SensorHub.Servers.Commands.RALDEZACommands
{
    public abstract class TagHandler
    {
        public int Interval { get; set; }
        public string CollecTime { get; set; }
        public List<object> DataList { get; set; }

        public abstract bool isThisTag(Tag tag);

        public abstract void resolve(Tag tag, RaldezaSession session);
    }
}
