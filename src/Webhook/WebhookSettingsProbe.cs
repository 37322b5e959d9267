using Gizmo.Web.Api.Messaging;

namespace GizmoV3.Plugin.FenmeNo.Webhook;

/// <summary>
/// Состояние проверки связи: ожидание события изменения настроек и итог его доставки.
/// </summary>
/// <remarks>
/// Проверка ждёт событие изменения сущности «Setting»/«Settings». Если оно не пришло или доставка
/// не завершилась, через 30 секунд (по умолчанию) проверка завершается с ошибкой — нельзя
/// застревать навечно.
/// </remarks>
public sealed class WebhookSettingsProbe : IDisposable
{
	/// <summary>
	/// Guards every field below; the deadline callback calls Finish from another thread, so state
	/// changes happen only under this lock.
	/// </summary>
	private readonly object _gate = new();

	private string _phase = "idle";
	private CancellationTokenSource? _deadline;
	private string? _note;
	private string? _error;
	private DateTimeOffset? _startedAt;
	private DateTimeOffset? _signalAt;

	/// <summary>
	/// Запускает ожидание. Если ожидание уже идёт, возвращает, совпадает ли номер захода с текущим.
	/// </summary>
	public bool Start(string note, CancellationToken stopping, TimeSpan? timeout = null)
	{
		lock (_gate)
		{
			// A second Start while a check is running changes nothing; it reports whether the
			// caller's note matches the running one.
			if (_phase is "waiting" or "sending") return _note == note;
			_deadline?.Dispose();
			_note = note;
			_phase = "waiting";
			_error = null;
			_startedAt = DateTimeOffset.UtcNow;
			_signalAt = null;
			// Linking to the stopping token lets a server shutdown end the check the same way a
			// timeout does.
			_deadline = CancellationTokenSource.CreateLinkedTokenSource(stopping);
			// По истечении срока или при остановке проверка завершается неудачей.
			_deadline.Token.Register(() =>
				Finish(note, false, stopping.IsCancellationRequested ? "stopped" : "timeout"));
			// Without a timeout the window is 30 seconds.
			_deadline.CancelAfter(timeout ?? TimeSpan.FromSeconds(30));
			return true;
		}
	}

	/// <summary>
	/// Надо ли слать этот сигнал. Если событие подходит, переводит проверку в отправку.
	/// </summary>
	/// <param name="note">Номер текущего захода.</param>
	/// <param name="token">Отмена, привязанная к таймауту и к остановке: что-то отменило — хватит ждать.</param>
	public bool TryCapture(IAPIEventMessage message, out string note, out CancellationToken token)
	{
		lock (_gate)
		{
			note = null!;
			token = default;
			var change = message as EntityChangeEventMessage;
			// Only a Modify change to an entity named "Setting" or "Settings" counts, and only
			// while waiting, so one check captures at most one event.
			if (_phase != "waiting" || change is null || change.EventType != Gizmo.Web.Api.Models.EntityEventType.Modify ||
			    change.EntityType is not ("Setting" or "Settings")) return false;
			_phase = "sending";
			_signalAt = DateTimeOffset.UtcNow;
			note = _note!;
			// The sender gets the deadline token, so a timeout or shutdown can cancel a delivery
			// already in progress.
			token = _deadline!.Token;
			return true;
		}
	}

	public void Finish(string note, bool delivered, string? error = null)
	{
		lock (_gate)
		{
			// Финиш чужого захода или уже завершённой проверки пропускаем.
			if (_note != note || _phase is not ("waiting" or "sending")) return;
			_phase = delivered ? "ok" : "failed";
			_error = error;
			// Pushes the deadline to infinity so the registered timeout callback no longer fires
			// for a finished check.
			_deadline?.CancelAfter(Timeout.InfiniteTimeSpan);
		}
	}

	public object Snapshot()
	{
		lock (_gate) return new
		{
			note = _note,
			state = _phase,
			error = _error,
			startedUtc = _startedAt,
			signalUtc = _signalAt,
			working = _phase is "waiting" or "sending",
			path = "Settings",
			channel = "Modified"
		};
	}

	public void Dispose()
	{
		lock (_gate)
		{
			_deadline?.Cancel();
			_deadline?.Dispose();
			_deadline = null;
		}
	}
}
