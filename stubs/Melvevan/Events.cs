// Stand-in for the workstation's integration events and in-process event bus (Melvevan.WS.Model.Events, .EventBus).
using System.Diagnostics;

namespace Melvevan.WS.Model.Events
{
    /// <summary>Base of the events that pass between the workstation's modules.</summary>
    public class IntegrationEvent { }

    public enum WS_Modules { FILM }

    /// <summary>Asks the host to bring a module to the front.</summary>
    public class SwitchModuleEvent : IntegrationEvent
    {
        public SwitchModuleEvent(WS_Modules module) { }
    }
}

namespace Melvevan.WS.Model.EventBus
{
    using Melvevan.WS.Model.Events;

    /// <summary>
    /// Hands events to the host's modules (the film module takes the film events). There is no host
    /// module here, so each event is written to the trace output.
    /// </summary>
    public static class InMemoryEventBus
    {
        public static void Publish(IntegrationEvent @event)
        {
            Trace.WriteLine("Event published: " + @event.GetType().Name);
        }
    }
}
