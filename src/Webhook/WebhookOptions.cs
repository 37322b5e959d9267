using System.ComponentModel.DataAnnotations;

using Gizmo.Extensibility.Abstractions;

namespace GizmoV3.Plugin.FenmeNo.Webhook;

/// <summary>
/// Настройки плагина, данные владельцу сервера.
/// </summary>
public sealed class WebhookOptions
{
	/// <summary>
	/// Приёмник, куда уходят события. Адрес берётся из админки FenmeNo и вставляется сюда как есть.
	/// </summary>
	[System.ComponentModel.DataAnnotations.Name("URL", "FENMENO_WEBHOOK_OPTION_NAME_URL")]
	[ExtendedDescription(
		"Where events are sent. Copy it from the FenmeNo admin panel, for example https://api.events-receiver.example/webhooks/gizmo.",
		"FENMENO_WEBHOOK_OPTION_DESCRIPTION_URL")]
	[Required]
	public string Url { get; set; } = string.Empty;

	/// <summary>
	/// Токен подписи. Выдаётся в админке FenmeNo для этого сервера, по сети сам токен не идёт —
	/// каждый запрос подписывается им на стороне плагина. Значение семантически секретное, поле
	/// отдаётся маскированным в редакторе конфигурации.
	/// </summary>
	[System.ComponentModel.DataAnnotations.Name("Token", "FENMENO_WEBHOOK_OPTION_NAME_TOKEN")]
	[ExtendedDescription(
		"Access token FenmeNo issued for this server (starts with ggwh_). " +
		"It never travels over the network: every request is signed with it instead.",
		"FENMENO_WEBHOOK_OPTION_DESCRIPTION_TOKEN")]
	[Required]
	[ModuleConfigSensitive]
	public string Token { get; set; } = string.Empty;
}
