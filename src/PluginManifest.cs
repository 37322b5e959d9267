/*
 * Describes the plugin to its host through a fixed name, a version string read from the assembly,
 * and the capability tags it advertises. Reward capabilities are appended only when
 * NativeTimeGrantCompatibility.Supported is true, and Has checks lookups against that combined
 * list.
 */
using GizmoV3.Plugin.FenmeNo.Rewards;

namespace GizmoV3.Plugin.FenmeNo
{
    public static class PluginManifest
    {
        public const string Name = "GizmoV3.Plugin.FenmeNo";

        /// <summary>
        /// Tags advertised whether or not reward grants are supported.
        /// </summary>
        private static readonly IReadOnlyList<string> BaseCapabilities =
        [
            "core.v1",
            "module.update.v1",
            "module.update.scripts.v2",
            "legacy.api.v1",
            "api.root.v1",
            "db.read.v1",
            "sql.catalog.v1",
            "webhook.v2",
            "webhook.filtered.v1",
            "network.address-proof.v1",
            "webhook.settings-test.v1",
            "restart.v1",
            "sessions.remaining.v1",
            "host.metrics.v1",
            "host.metrics.temperature.v1",
            "host-metrics.scoped.v1",
            "host-metrics.control.v1",
            "host.metrics.reports.v1",
            "skin.isolated.v1",
            "skin.game-media.v1",
            "skin.next.v1",
            "skin.server-trust.v1",
            "skin.login-method.v1",
            "skin.login-text-visibility.v1",
            "skin.shell-theme.v1",
            "skin.registration-sources.v1",
            "skin.registration-sources.required.v1",
            "taskbar.settings.v1",
            "taskbar.deployment.v1",
            "taskbar.deployment.all-hosts.v1",
            "catalog.prices.v1",
            "portal.catalog.prices.v1",
            "map.v1", "map.current.v1", "map.dashboard.v1", "map.ratings.v2",
            "map.ratings.refresh.v1",
            "map.appearance.v1", "map.widget-style.v1", "map.images.v1", "map.reservations-display.v1",
            "map.tile-typography.v1", "map.status-style.v1",
            "map.ambient.v1",
            "map.orientation.v1"
        ];

        /// <summary>
        /// This is an expression-bodied property, so Supported is read on every access, and a new
        /// combined list is built each time support is reported.
        /// </summary>
        public static IReadOnlyList<string> Capabilities =>
            NativeTimeGrantCompatibility.Supported ?
            [.. BaseCapabilities,
                "rewards.time.v1",
                "rewards.time.status.v1",
                "rewards.products.v1",
                "rewards.products.status.v1"] :
            BaseCapabilities;

        /// <summary>
        /// Prefers the informational version with any build metadata after '+' removed, so
        /// 1.4.0+abc123 becomes 1.4.0. Without that attribute it falls back to the assembly
        /// version, then to 0.0.0.
        /// </summary>
        public static string Version => typeof(PluginManifest).Assembly
            .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
            .Select(static attribute => attribute.InformationalVersion.Split('+', 2)[0])
            .SingleOrDefault()
            ?? typeof(PluginManifest).Assembly.GetName().Version?.ToString() ?? "0.0.0";

        /// <summary>
        /// The match ignores case, so MAP.V1 finds map.v1.
        /// </summary>
        public static bool Has(string capability) => Capabilities.Contains(capability, StringComparer.OrdinalIgnoreCase);
    }
}
