using System;
using Styx.Net.Services.Infrastructure;

namespace Styx.Net {
    /// <summary>
    /// Allows to work with proxies of network interfaces.
    /// </summary>
    public static class Proxy {
        /// <summary>
        /// Determines whether <paramref name="instance"/> is proxy for net interface or not.
        /// </summary>
        /// <param name="instance">Instance to check.</param>
        /// <returns><b>true</b> if <paramref name="instance"/> is proxy for net interface, othewise <b>false</b>.</returns>
        public static bool IsNetworkInterface(object instance) {
            // Only proxies built on InterfaceProxy count; a custom class marked with
            // ProxyClassAttribute that merely implements the interface returns false here. A null
            // instance also returns false.
            return instance is InterfaceProxy;
        }

        /// <summary>
        /// Gets internal channel state.
        /// </summary>
        /// <param name="instance">Network interface instance.</param>
        /// <returns>State of internal channel.</returns>
        /// <exception cref="ArgumentException">If <paramref name="instance"/> isn't proxy of network interface.</exception>
        public static ChannelState GetUnderlyingChannelState(object instance) {
            // Every public member validates first, so a non-proxy argument fails with
            // ArgumentException naming "instance" instead of an InvalidCastException from the cast
            // below.
            CheckInstance(instance);
            // The state comes from the call provider behind the proxy, not from the proxy object
            // itself, so all proxies sharing one provider report the same state.
            return ((InterfaceProxy)instance).CallProvider.State;
        }

        /// <summary>
        /// Adds <paramref name="handler"/> to Opening event of underlying channel.
        /// </summary>
        /// <param name="instance">Network interface instance.</param>
        /// <param name="handler">Event handler.</param>
        /// <exception cref="ArgumentException">If <paramref name="instance"/> isn't proxy of network interface.</exception>
        public static void AttachHandlerToOpeningEvent(object instance, EventHandler handler) {
            // Handlers are added to the call provider's event, so they stay attached for as long
            // as that provider lives, even after the caller drops the proxy; pair each attach with
            // the matching detach.
            CheckInstance(instance);
            ((InterfaceProxy)instance).CallProvider.Opening += handler;
        }

        /// <summary>
        /// Adds <paramref name="handler"/> to Opened event of underlying channel.
        /// </summary>
        /// <param name="instance">Network interface instance.</param>
        /// <param name="handler">Event handler.</param>
        /// <exception cref="ArgumentException">If <paramref name="instance"/> isn't proxy of network interface.</exception>
        public static void AttachHandlerToOpenedEvent(object instance, EventHandler handler) {
            // Same check and ownership rule as the Opening handler: the handler is attached to the
            // underlying provider.
            CheckInstance(instance);
            ((InterfaceProxy)instance).CallProvider.Opened += handler;
        }

        /// <summary>
        /// Adds <paramref name="handler"/> to Closing event of underlying channel.
        /// </summary>
        /// <param name="instance">Network interface instance.</param>
        /// <param name="handler">Event handler.</param>
        /// <exception cref="ArgumentException">If <paramref name="instance"/> isn't proxy of network interface.</exception>
        public static void AttachHandlerToClosingEvent(object instance, EventHandler handler) {
            // Same check and ownership rule as the Opening handler: the handler is attached to the
            // underlying provider.
            CheckInstance(instance);
            ((InterfaceProxy)instance).CallProvider.Closing += handler;
        }

        /// <summary>
        /// Adds <paramref name="handler"/> to Closed event of underlying channel.
        /// </summary>
        /// <param name="instance">Network interface instance.</param>
        /// <param name="handler">Event handler.</param>
        /// <exception cref="ArgumentException">If <paramref name="instance"/> isn't proxy of network interface.</exception>
        public static void AttachHandlerToClosedEvent(object instance, EventHandler handler) {
            // Same check and ownership rule as the Opening handler: the handler is attached to the
            // underlying provider.
            CheckInstance(instance);
            ((InterfaceProxy)instance).CallProvider.Closed += handler;
        }

        /// <summary>
        /// Adds <paramref name="handler"/> to Faulted event of underlying channel.
        /// </summary>
        /// <param name="instance">Network interface instance.</param>
        /// <param name="handler">Event handler.</param>
        /// <exception cref="ArgumentException">If <paramref name="instance"/> isn't proxy of network interface.</exception>
        public static void AttachHandlerToFaultedEvent(object instance, EventHandler handler) {
            // Same check and ownership rule as the Opening handler: the handler is attached to the
            // underlying provider.
            CheckInstance(instance);
            ((InterfaceProxy)instance).CallProvider.Faulted += handler;
        }

        /// <summary>
        /// Removes <paramref name="handler"/> from Opening event of underlying channel.
        /// </summary>
        /// <param name="instance">Network interface instance.</param>
        /// <param name="handler">Event handler.</param>
        /// <exception cref="ArgumentException">If <paramref name="instance"/> isn't proxy of network interface.</exception>
        public static void DetachHandlerFromOpeningEvent(object instance, EventHandler handler) {
            // Detaching a handler that was never attached leaves the event unchanged, as usual for
            // delegate removal.
            CheckInstance(instance);
            ((InterfaceProxy)instance).CallProvider.Opening -= handler;
        }

        /// <summary>
        /// Removes <paramref name="handler"/> from Opened event of underlying channel.
        /// </summary>
        /// <param name="instance">Network interface instance.</param>
        /// <param name="handler">Event handler.</param>
        /// <exception cref="ArgumentException">If <paramref name="instance"/> isn't proxy of network interface.</exception>
        public static void DetachHandlerFromOpenedEvent(object instance, EventHandler handler) {
            // Detaching requires the same instance check as attaching, even though removal itself
            // would not fail.
            CheckInstance(instance);
            ((InterfaceProxy)instance).CallProvider.Opened -= handler;
        }

        /// <summary>
        /// Removes <paramref name="handler"/> from Closing event of underlying channel.
        /// </summary>
        /// <param name="instance">Network interface instance.</param>
        /// <param name="handler">Event handler.</param>
        /// <exception cref="ArgumentException">If <paramref name="instance"/> isn't proxy of network interface.</exception>
        public static void DetachHandlerFromClosingEvent(object instance, EventHandler handler) {
            // Detaching requires the same instance check as attaching, even though removal itself
            // would not fail.
            CheckInstance(instance);
            ((InterfaceProxy)instance).CallProvider.Closing -= handler;
        }

        /// <summary>
        /// Removes <paramref name="handler"/> from Closed event of underlying channel.
        /// </summary>
        /// <param name="instance">Network interface instance.</param>
        /// <param name="handler">Event handler.</param>
        /// <exception cref="ArgumentException">If <paramref name="instance"/> isn't proxy of network interface.</exception>
        public static void DetachHandlerFromClosedEvent(object instance, EventHandler handler) {
            // Detaching requires the same instance check as attaching, even though removal itself
            // would not fail.
            CheckInstance(instance);
            ((InterfaceProxy)instance).CallProvider.Closed -= handler;
        }

        /// <summary>
        /// Removes <paramref name="handler"/> from Fauled event of underlying channel.
        /// </summary>
        /// <param name="instance">Network interface instance.</param>
        /// <param name="handler">Event handler.</param>
        /// <exception cref="ArgumentException">If <paramref name="instance"/> isn't proxy of network interface.</exception>
        public static void DetachHandlerFromFaultedEvent(object instance, EventHandler handler) {
            // Detaching requires the same instance check as attaching, even though removal itself
            // would not fail.
            CheckInstance(instance);
            ((InterfaceProxy)instance).CallProvider.Faulted -= handler;
        }

        /// <summary>
        /// Checks whether <paramref name="instance"/> is proxy of network interface.
        /// </summary>
        /// <param name="instance">Object for checking.</param>
        /// <exception cref="ArgumentException">If <paramref name="instance"/> isn't proxy of network interface.</exception>
        static void CheckInstance(object instance) {
            // A null instance fails this check too, so null also raises ArgumentException.
            if (!IsNetworkInterface(instance)) {
                throw new ArgumentException(Properties.Resources.Msg_ObjectIsNotNetworkInterface, "instance");
            }
        }
    }
}
