/*
 * Lets the web page call into app objects by name. ReflectionService collects the [Routing]
 * members of an object, and Router.AddAllRoutes turns each one into a call keyed by its route
 * name. Router.Handle runs that call for an incoming Message and answers with a Message carrying
 * the same id and method. Routed events go the other way: each raise is sent to the page as a
 * Message without an id. Routes must be added before messages arrive, and a later route with the
 * same name replaces the earlier one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace Dalrotia.Messaging
{
    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }

    /// <summary>
    /// Names the route under which a property, method or event is reached from the page.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method | AttributeTargets.Event, AllowMultiple = true)]
    public class RoutingAttribute : Attribute
    {
        public RoutingAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>
    /// One message between the page and the app.
    /// </summary>
    public class Message
    {
        /// <summary>
        /// Id is a JToken, so the page's id, whether number or string, is echoed unchanged in the
        /// reply.
        /// </summary>
        [JsonProperty("id")]
        public JToken Id { get; set; }

        [JsonProperty("method")]
        public string Method { get; set; }

        [JsonProperty("params")]
        public JToken Params { get; set; }
    }

    /// <summary>
    /// The page's side: where the router sends replies and events.
    /// </summary>
    public interface IMessageSender
    {
        void SendMessage(Message message);
    }

    /// <summary>
    /// The [Routing] members of one object, from its class and the interfaces it implements.
    /// </summary>
    public class ReflectionService
    {
        /// <summary>
        /// Non-public instance members are included, so a private member marked [Routing] is
        /// reachable too.
        /// </summary>
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public ReflectionService(object target)
        {
            Target = target;
        }

        public object Target { get; }

        /// <summary>
        /// A null target has no routes. Interfaces are scanned as well, so IStore's
        /// [Routing("purchase")] gives any implementation that route even though its own method is
        /// unmarked. Invoking the interface's method runs the implementation.
        /// </summary>
        public IEnumerable<(string Name, MemberInfo Member)> Routes =>
            Target == null
                ? Enumerable.Empty<(string, MemberInfo)>()
                : new[] { Target.GetType() }.Concat(Target.GetType().GetInterfaces())
                    .SelectMany(type => type.GetMembers(Members))
                    .SelectMany(member => member.GetCustomAttributes<RoutingAttribute>().Select(routing => (routing.Name, member)));
    }

    /// <summary>
    /// Binds route names to properties (get without params, set with), methods (params converted
    /// to the parameter, awaited when a Task) and events (each raise is sent to the page).
    /// </summary>
    public class Router
    {
        private readonly IMessageSender page;
        private readonly Dictionary<string, Func<JToken, Task<object>>> calls = new Dictionary<string, Func<JToken, Task<object>>>();

        public Router(IMessageSender page)
        {
            this.page = page;
        }

        public void AddAllRoutes(ReflectionService service)
        {
            foreach (var (name, member) in service.Routes)
            {
                var target = service.Target;
                switch (member)
                {
                    case PropertyInfo property:
                        // A property route reads the property when params are absent or JSON null.
                        // Otherwise it converts the params to the property's type, assigns them
                        // and replies with null.
                        calls[name] = parameter =>
                        {
                            if (parameter == null || parameter.Type == JTokenType.Null)
                                return Task.FromResult(property.GetValue(target));
                            property.SetValue(target, parameter.ToObject(property.PropertyType));
                            return Task.FromResult<object>(null);
                        };
                        break;
                    case MethodInfo method:
                        calls[name] = parameter => Invoke(target, method, parameter);
                        break;
                    case EventInfo routedEvent:
                        var relay = new EventRelay(page, name);
                        // The second parameter of the handler's Invoke is the event-args type,
                        // e.g. EventArgs<bool> for EventHandler<EventArgs<bool>>. That type closes
                        // Raise so the delegate matches the event's signature.
                        var argsType = routedEvent.EventHandlerType.GetMethod("Invoke").GetParameters()[1].ParameterType;
                        // The relay carries the page and the route name; each raise of the event
                        // on the target calls it.
                        routedEvent.AddEventHandler(target, Delegate.CreateDelegate(routedEvent.EventHandlerType, relay, typeof(EventRelay).GetMethod(nameof(EventRelay.Raise)).MakeGenericMethod(argsType)));
                        break;
                }
            }
        }

        /// <summary>
        /// Answers a message whose method a route knows; false for any other.
        /// </summary>
        public async Task<bool> Handle(Message message)
        {
            // An unknown method returns false, so the caller can handle the message itself.
            if (!calls.TryGetValue(message.Method, out var call))
                return false;
            var result = await call(message.Params);
            // A null result is sent as null params rather than as a JSON null token.
            page.SendMessage(new Message { Id = message.Id, Method = message.Method, Params = result == null ? null : JToken.FromObject(result) });
            return true;
        }

        private static async Task<object> Invoke(object target, MethodInfo method, JToken parameter)
        {
            var parameters = method.GetParameters();
            // Only the first parameter receives the params token. A parameterless method ignores
            // the params, and absent params are passed as null.
            var arguments = parameters.Length == 0 ? new object[0] : new[] { parameter?.ToObject(parameters[0].ParameterType) };
            var result = method.Invoke(target, arguments);
            // A synchronous method's return value is used as the result as it is.
            if (!(result is Task task))
                return result;
            await task;
            // For Task<T>, the result is read through the Result property after the await, e.g.
            // the JObject returned by RegionsLatency.GetLatencies. A plain Task gives null.
            return method.ReturnType.IsGenericType ? method.ReturnType.GetProperty("Result").GetValue(task) : null;
        }

        private class EventRelay
        {
            private readonly IMessageSender page;
            private readonly string name;

            public EventRelay(IMessageSender page, string name)
            {
                this.page = page;
                this.name = name;
            }

            public void Raise<TArgs>(object sender, TArgs e)
            {
                // Only an argument with a Value property, such as EventArgs<T>, carries a payload.
                // Any other argument sends null params.
                var value = e?.GetType().GetProperty("Value")?.GetValue(e);
                Log.Debug($"Routed event {name}");
                // No Id is set, which tells an event apart from a reply.
                page.SendMessage(new Message { Method = name, Params = value == null ? null : JToken.FromObject(value) });
            }
        }
    }
}
