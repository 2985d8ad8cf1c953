// Stand-in for the workstation's integration events and in-process event bus (Melvevan.WS.Model.Events, .EventBus).
using System;
using System.Collections.Generic;

namespace Melvevan.WS.Model.Events
{
    /// <summary>Base of the events that pass between the workstation's modules.</summary>
    public class IntegrationEvent { }

    public enum WS_Modules { FILM }

    /// <summary>Asks the host to bring a module to the front.</summary>
    public class SwitchModuleEvent : IntegrationEvent
    {
        public WS_Modules Module { get; }
        public SwitchModuleEvent(WS_Modules module) { Module = module; }
    }
}

namespace Melvevan.WS.Model.EventBus
{
    using Melvevan.WS.Model.Events;

    /// <summary>Hands each published event to the handlers subscribed for its type (or a base type), in order.</summary>
    public static class InMemoryEventBus
    {
        private static readonly List<(Type Type, Action<IntegrationEvent> Handler)> Handlers = new List<(Type, Action<IntegrationEvent>)>();

        public static void Subscribe<T>(Action<T> handler) where T : IntegrationEvent
        {
            lock (Handlers) Handlers.Add((typeof(T), e => handler((T)e)));
        }

        public static void Publish(IntegrationEvent @event)
        {
            List<(Type Type, Action<IntegrationEvent> Handler)> current;
            lock (Handlers) current = new List<(Type, Action<IntegrationEvent>)>(Handlers);
            foreach (var h in current)
                if (h.Type.IsInstanceOfType(@event)) h.Handler(@event);
        }
    }
}
