/*
 * Renders the authorized home-page dashboard as three cards: the Pilot-Server connection, the
 * Goskey settings and certificate, and signing-queue counts. RefreshAsync, an override of the live
 * base component, fills the private fields with the connection status, per-state job counts and
 * the certificate lookup. The render methods read those fields plus the current settings. Two
 * handlers change state from the page: the period toggle reruns RefreshAsync with a different
 * counting window, and the check button runs the ESIA access check and stores its result for
 * display.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using PilotGoskeyServer.Queue;
using PilotGoskeyServer.Settings;
using PilotGoskeyServer.Web;

namespace PilotGoskeyServer.Components.Pages;

[Authorize]
[Route("/")]
[Dashboard.InteractiveServerRenderMode]
public class Dashboard : LiveComponentBase
{
	/// <summary>
	/// Daily counts cover a rolling 24 hours back from the current time, not the calendar day.
	/// </summary>
	private static readonly TimeSpan Day = TimeSpan.FromDays(1);

	/// <summary>Период подсчёта счётчиков: за день или за всё время.</summary>
	private bool _allTime;

	/// <summary>
	/// Placeholder shown until the first refresh: not configured, no error, stamped with
	/// construction time.
	/// </summary>
	private PilotConnectionStatus _pilot = new(PilotConnectionState.NotConfigured, null, DateTime.UtcNow);
	/// <summary>
	/// Counts over all time per state; these feed the "in progress" figures, which ignore the
	/// period toggle. Empty dictionaries make every count 0 before the first refresh.
	/// </summary>
	private IReadOnlyDictionary<SigningJobState, int> _current = new Dictionary<SigningJobState, int>();
	/// <summary>
	/// Counts for the selected period: the same dictionary as _current when _allTime is set,
	/// otherwise the last-24-hours query.
	/// </summary>
	private IReadOnlyDictionary<SigningJobState, int> _counts = new Dictionary<SigningJobState, int>();
	private CertificateInfo? _certificate;
	/// <summary>
	/// Thumbprint that _certificate was last looked up for, so the lookup can be skipped while it
	/// stays unchanged.
	/// </summary>
	private string? _certificateThumbprint;
	private CheckResult? _goskeyCheck;
	/// <summary>
	/// True while a check is running; it disables the check button and changes its label.
	/// </summary>
	private bool _checking;

	[Inject]
	private TimeProvider Time { get; set; } = default!;

	[Inject]
	private ServerDiagnostics Diagnostics { get; set; } = default!;

	[Inject]
	private ISettingsStore Settings { get; set; } = default!;

	[Inject]
	private IPilotConnectionProvider Pilot { get; set; } = default!;

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<PageTitle>(0);
		builder.AddAttribute(1, nameof(PageTitle.ChildContent), (RenderFragment)(title => title.AddContent(0, "Сводка — Pilot-Goskey-Server")));
		builder.CloseComponent();
		builder.AddMarkupContent(2, "<h1>Сводка</h1>");

		builder.OpenElement(3, "div");
		builder.AddAttribute(4, "class", "cards");

		// Each card is built inside its own region, so its sequence numbers can start again at 0
		// without clashing with this method's numbers.
		builder.OpenRegion(5);
		BuildPilotCard(builder);
		builder.CloseRegion();

		builder.OpenRegion(6);
		BuildGoskeyCard(builder);
		builder.CloseRegion();

		builder.OpenRegion(7);
		BuildQueueCard(builder);
		builder.CloseRegion();

		builder.CloseElement();
	}

	private void BuildPilotCard(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "card");
		builder.AddMarkupContent(2, "<h2>Pilot-Server</h2>");

		builder.OpenElement(3, "dl");
		builder.AddAttribute(4, "class", "kv");
		builder.AddMarkupContent(5, "<dt>Состояние</dt>");
		builder.OpenElement(6, "dd");
		builder.OpenElement(7, "span");
		builder.AddAttribute(8, "class", "badge " + PilotCss);
		builder.AddContent(9, PilotText);
		builder.CloseElement();
		builder.AddContent(10, " ");
		builder.OpenElement(11, "span");
		builder.AddAttribute(12, "class", "muted");
		builder.AddContent(13, "с ");
		builder.AddContent(14, JobStateView.Time(_pilot.ChangedUtc));
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(15, "<dt>Адрес</dt>");
		builder.OpenElement(16, "dd");
		builder.AddAttribute(17, "class", "mono");
		builder.AddContent(18, Settings.Current.Pilot.Url ?? "не задан");
		builder.CloseElement();
		builder.AddMarkupContent(19, "<dt>Учётная запись</dt>");
		builder.OpenElement(20, "dd");
		builder.AddContent(21, Settings.Current.Pilot.Login ?? "не задана");
		builder.CloseElement();
		builder.CloseElement();

		// The error block appears only when the status carries a non-empty message.
		if (!string.IsNullOrEmpty(_pilot.Error))
		{
			builder.OpenElement(22, "div");
			builder.AddAttribute(23, "class", "message bad");
			builder.AddContent(24, _pilot.Error);
			builder.CloseElement();
		}

		// The "configure" link shows only while Pilot is not configured and the user satisfies the
		// settings-view policy; other users see nothing extra.
		if (_pilot.State == PilotConnectionState.NotConfigured)
		{
			builder.OpenComponent<AuthorizeView>(25);
			builder.AddComponentParameter(26, nameof(AuthorizeView.Policy), AdminPolicies.SettingsView);
			builder.AddAttribute(27, nameof(AuthorizeView.Authorized), (RenderFragment<AuthenticationState>)(context => content =>
				content.AddMarkupContent(0, "<div class=\"buttons\"><a class=\"btn primary\" href=\"/settings\">Настроить</a></div>")));
			builder.CloseComponent();
		}

		builder.CloseElement();
	}

	private void BuildGoskeyCard(RenderTreeBuilder builder)
	{
		var goskey = Settings.Current.Goskey;

		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "card");
		builder.AddMarkupContent(2, "<h2>Госключ</h2>");

		builder.OpenElement(3, "dl");
		builder.AddAttribute(4, "class", "kv");
		builder.AddMarkupContent(5, "<dt>Настройки</dt>");
		builder.OpenElement(6, "dd");
		if (goskey.IsComplete)
			builder.AddMarkupContent(7, "<span class=\"badge ok\">заполнены</span>");
		else
			builder.AddMarkupContent(8, "<span class=\"badge warn\">не заполнены</span>");
		builder.CloseElement();
		builder.AddMarkupContent(9, "<dt>Организация</dt>");
		builder.OpenElement(10, "dd");
		builder.AddContent(11, _certificate?.Organisation.Name ?? "—");
		builder.CloseElement();
		builder.AddMarkupContent(12, "<dt>Сертификат</dt>");
		builder.OpenElement(13, "dd");
		// Three outcomes: a found certificate shows its subject and expiry date in local time; a
		// thumbprint that is set but not found shows as unavailable to the service; no thumbprint
		// shows as not selected.
		if (_certificate != null)
		{
			builder.AddContent(14, _certificate.Subject);
			builder.OpenElement(15, "div");
			builder.AddAttribute(16, "class", "muted");
			builder.AddContent(17, "действует до ");
			builder.AddContent(18, _certificate.NotAfter.ToLocalTime().ToString("dd.MM.yyyy"));
			builder.CloseElement();
		}
		else if (!string.IsNullOrEmpty(goskey.CertificateThumbprint))
		{
			builder.AddMarkupContent(19, "<span class=\"error-text\">службе не доступен</span>");
		}
		else
		{
			builder.AddMarkupContent(20, "<span>не выбран</span>");
		}
		builder.CloseElement();
		builder.CloseElement();

		// Expiry warnings use whole days rounded down. With 10.5 days left the value is 10 and a
		// warning shows; with 0.4 days it is 0, still a warning; with -0.2 days it is -1, so the
		// expired message shows.
		if (_certificate != null && CertificateDaysLeft < 0)
		{
			builder.AddMarkupContent(21, "<div class=\"message bad\">Срок действия сертификата истёк</div>");
		}
		else if (_certificate != null && CertificateDaysLeft <= 30)
		{
			builder.OpenElement(22, "div");
			builder.AddAttribute(23, "class", "message warn");
			builder.AddContent(24, "Сертификат истекает через ");
			builder.AddContent(25, RussianPlural.Days(CertificateDaysLeft));
			builder.CloseElement();
		}

		if (_goskeyCheck != null)
		{
			builder.OpenElement(26, "div");
			builder.AddAttribute(27, "class", "message " + (_goskeyCheck.Ok ? "ok" : "bad"));
			builder.AddContent(28, _goskeyCheck.Message);
			builder.CloseElement();
		}

		builder.OpenElement(29, "div");
		builder.AddAttribute(30, "class", "buttons");
		builder.OpenElement(31, "button");
		builder.AddAttribute(32, "class", "btn");
		// Blazor omits a false boolean attribute, so the button is enabled only when settings are
		// complete and no check is running.
		builder.AddAttribute(33, "disabled", _checking || !goskey.IsComplete);
		builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckGoskeyAsync));
		builder.AddContent(35, _checking ? "Проверка..." : "Проверить доступ к ЕСИА");
		builder.CloseElement();
		builder.CloseElement();

		builder.CloseElement();
	}

	private void BuildQueueCard(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "card");

		builder.OpenElement(2, "div");
		builder.AddAttribute(3, "class", "card-head");
		builder.AddMarkupContent(4, "<h2>Очередь</h2>");
		builder.OpenElement(5, "div");
		builder.AddAttribute(6, "class", "segmented");
		builder.AddAttribute(7, "role", "group");
		builder.AddAttribute(8, "aria-label", "Период");
		builder.OpenElement(9, "button");
		builder.AddAttribute(10, "type", "button");
		// The "selected" class marks whichever period button matches _allTime.
		builder.AddAttribute(11, "class", _allTime ? "" : "selected");
		builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPeriodAsync(false)));
		builder.AddContent(13, "За день");
		builder.CloseElement();
		builder.OpenElement(14, "button");
		builder.AddAttribute(15, "type", "button");
		builder.AddAttribute(16, "class", _allTime ? "selected" : "");
		builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPeriodAsync(true)));
		builder.AddContent(18, "Всего");
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		builder.OpenElement(19, "div");
		builder.AddAttribute(20, "class", "stat-row");
		builder.OpenRegion(21);
		BuildStat(builder, SigningJobState.Completed, "подписано");
		builder.CloseRegion();
		builder.OpenRegion(22);
		BuildStat(builder, SigningJobState.Rejected, "отклонено");
		builder.CloseRegion();
		builder.OpenRegion(23);
		BuildStat(builder, SigningJobState.Expired, "истёк срок");
		builder.CloseRegion();
		builder.OpenRegion(24);
		BuildStat(builder, SigningJobState.Failed, "с ошибкой");
		builder.CloseRegion();
		builder.CloseElement();

		builder.OpenElement(25, "dl");
		builder.AddAttribute(26, "class", "kv");
		builder.AddAttribute(27, "style", "margin-top: 14px");
		builder.AddMarkupContent(28, "<dt><a href=\"/jobs?filter=active\">В работе</a></dt>");
		builder.OpenElement(29, "dd");
		// The in-progress figure sums four active states from the all-time counts, so it reflects
		// the queue as it stands now whichever period is chosen.
		builder.AddContent(30, Current(SigningJobState.Queued, SigningJobState.Sending, SigningJobState.WaitingForSignature, SigningJobState.Signed));
		builder.CloseElement();
		builder.AddMarkupContent(31, "<dt>из них ожидают подписания</dt>");
		builder.OpenElement(32, "dd");
		builder.AddContent(33, Current(SigningJobState.WaitingForSignature));
		builder.CloseElement();
		builder.AddMarkupContent(34, "<dt>Отменено администратором</dt>");
		builder.OpenElement(35, "dd");
		// The cancelled figure, like the stat tiles, uses the period-dependent counts.
		builder.AddContent(36, Count(SigningJobState.Cancelled));
		builder.CloseElement();
		builder.CloseElement();

		builder.CloseElement();
	}

	private void BuildStat(RenderTreeBuilder builder, SigningJobState state, string label)
	{
		builder.OpenElement(0, "a");
		builder.AddAttribute(1, "class", "stat");
		// The filter value is the enum member name, for example filter=Completed.
		builder.AddAttribute(2, "href", $"/jobs?filter={state}");
		builder.OpenElement(3, "div");
		builder.AddAttribute(4, "class", "stat-value");
		builder.AddContent(5, Count(state));
		builder.CloseElement();
		builder.OpenElement(6, "div");
		builder.AddAttribute(7, "class", "stat-label");
		builder.AddContent(8, label);
		builder.CloseElement();
		builder.CloseElement();
	}

	/// <summary>
	/// The all-time counts are always queried. When the period is all time, the same dictionary is
	/// reused instead of running a second query. A found certificate is cached until the thumbprint
	/// changes, but a null result is looked up again on every refresh. This lets a certificate
	/// installed later appear without any change to the settings.
	/// </summary>
	protected override async Task RefreshAsync()
	{
		_pilot = Pilot.Status;
		_current = await Queue.CountByStateAsync();
		_counts = _allTime
			? _current
			: await Queue.CountByStateAsync(Time.GetUtcNow().UtcDateTime - Day);

		var thumbprint = Settings.Current.Goskey.CertificateThumbprint;

		if (thumbprint != _certificateThumbprint || _certificate == null)
		{
			_certificateThumbprint = thumbprint;
			_certificate = Diagnostics.FindCertificate(thumbprint);
		}
	}

	/// <summary>
	/// Count and Current differ only in which dictionary they sum.
	/// </summary>
	private int Count(params SigningJobState[] states) => Sum(_counts, states);

	private int Current(params SigningJobState[] states) => Sum(_current, states);

	/// <summary>
	/// States missing from the dictionary add 0. A state passed twice is counted twice.
	/// </summary>
	private static int Sum(IReadOnlyDictionary<SigningJobState, int> counts, SigningJobState[] states)
		=> states.Sum(s => counts.TryGetValue(s, out var value) ? value : 0);

	/// <summary>
	/// The flag must be set before refreshing, because RefreshAsync reads it to choose the query.
	/// The event callback rerenders the page after this task completes.
	/// </summary>
	private async Task SetPeriodAsync(bool allTime)
	{
		_allTime = allTime;
		await RefreshAsync();
	}

	/// <summary>
	/// Uses the null-forgiving operator, so it may be read only when _certificate is non-null, as
	/// the render code checks first.
	/// </summary>
	private int CertificateDaysLeft => (int)Math.Floor((_certificate!.NotAfter - Time.GetUtcNow().UtcDateTime).TotalDays);

	/// <summary>
	/// Any state other than the three listed is shown as "no connection".
	/// </summary>
	private string PilotText => _pilot.State switch
	{
		PilotConnectionState.Connected => "подключено",
		PilotConnectionState.Connecting => "подключение...",
		PilotConnectionState.NotConfigured => "не настроено",
		_ => "нет подключения"
	};

	/// <summary>
	/// CSS badge class matching PilotText, with the same fallback to "bad".
	/// </summary>
	private string PilotCss => _pilot.State switch
	{
		PilotConnectionState.Connected => "ok",
		PilotConnectionState.Connecting => "active",
		PilotConnectionState.NotConfigured => "warn",
		_ => "bad"
	};

	/// <summary>
	/// Clearing the previous result and setting the flag first means the first render during the
	/// await shows "checking" without an old message. The finally block re-enables the button even
	/// if the check throws; in that case no result is stored.
	/// </summary>
	private async Task CheckGoskeyAsync()
	{
		_checking = true;
		_goskeyCheck = null;

		try
		{
			_goskeyCheck = await Diagnostics.CheckGoskeyAsync(Settings.Current.Goskey);
		}
		finally
		{
			_checking = false;
		}
	}

	/// <summary>
	/// Supplies the interactive server render mode for the attribute applied to Dashboard.
	/// </summary>
	private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
	{
		public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
	}
}
