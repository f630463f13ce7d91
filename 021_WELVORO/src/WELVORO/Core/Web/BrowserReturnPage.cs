/*
 * Builds the complete HTML page a browser sees at the end of a browser-side login step, along with
 * the HTTP status code, content type and response headers to send with it. A record instance holds
 * the state and wording. Render turns it into one self-contained document with inline SVG icons
 * and a single inline style block, and maps the requested return link onto the URL scheme of the
 * chosen application instance. The Content-Security-Policy allows only a style whose SHA-256
 * digest matches Css, so the page keeps its styling only while the style element carries Css
 * unchanged and no other styling is added.
 */
using System.Net;

namespace WELVORO.Core.Web;

/* Static first-party browser-return pages.

Everything here: the result states with their status codes, tone, and wording;
a way back into the application for the selected instance; a dark/light
adaptive design with an inline CSS hash; and the browser security headers every
final response carries. */
public sealed record BrowserReturnPage(BrowserReturnState State, string Title, string Message)
{
    /// <summary>
    /// Render recognises return links only by exact equality with LicensingLink or CTraderLink,
    /// then replaces their scheme per instance, so these constants act as keys rather than as the
    /// final URLs.
    /// </summary>
    public const string ProductName = "SynoVik";
    public const string AppScheme = "synovik";
    public const string LicensingLink = "synovik://licensing";
    public const string CTraderLink = "synovik://brokers/ctrader";

    /// <summary>
    /// Shown upper-cased in the brand panel eyebrow, so by default that caption reads SYNOVIK.
    /// </summary>
    public string Service { get; init; } = ProductName;
    public string? Reason { get; init; }
    public string? NextStep { get; init; }
    public string? ReturnLink { get; init; }
    /// <summary>
    /// Adds an immediate meta refresh to the return link, but only on a Success page whose
    /// ReturnLink is one of the recognised links.
    /// </summary>
    public bool OpenAppOnSuccess { get; init; }
    public string? NextStepDetail { get; init; }
    /// <summary>
    /// Computed once from State at construction. A with-expression that changes State copies this
    /// value unchanged, so StatusCode has to be set as well in that case.
    /// </summary>
    public int StatusCode { get; init; } = DefaultStatusCode(State);

    /* A completed browser step is 200 and a step still in progress 202; every
    other state is 400. */
    public static int DefaultStatusCode(BrowserReturnState state) =>
        state == BrowserReturnState.Success ? 200 :
        state == BrowserReturnState.InProgress ? 202 : 400;

    public const string ContentType = "text/html; charset=utf-8";

    /// <summary>
    /// Shared opening tag for every icon; each icon constant appends its own shapes and the closing
    /// svg tag. The stroke uses currentColor, so the icon takes the tone colour set on its .icon
    /// wrapper.
    /// </summary>
    private const string IconOpen =
        "<svg viewBox=\"0 0 24 24\" width=\"22\" height=\"22\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.4\" stroke-linecap=\"round\" stroke-linejoin=\"round\" focusable=\"false\">";

    private const string SuccessIcon =
        IconOpen +
        "<path d=\"M5 12.5l4.5 4.5L19 7.5\"/></svg>";

    private const string FailureIcon =
        IconOpen +
        "<path d=\"M7 7l10 10M17 7L7 17\"/></svg>";

    private const string CancelIcon =
        IconOpen +
        "<path d=\"M6 12h12\"/></svg>";

    private const string ExpiredIcon =
        IconOpen +
        "<circle cx=\"12\" cy=\"12\" r=\"8\"/><path d=\"M12 8v4.5l3 2\"/></svg>";

    private const string PendingIcon =
        IconOpen +
        "<circle cx=\"12\" cy=\"12\" r=\"8\"/><path d=\"M12 11v5M12 8h.01\"/></svg>";

    /// <summary>
    /// The dark-scheme media query redefines only the light palette, so the navy brand panel looks
    /// the same in both schemes. The tone classes (.success, .failure and so on) set --tone and
    /// --tone-bg, which .icon, .state and .reason read. Any edit here also changes the digest in
    /// the policy, because both come from this one constant.
    /// </summary>
    private const string Css =
        ":root{" +
        "--navy:#0d1829;--navy-line:#28384e;--navy-text:#b7c6da;--accent:#8dbbff;" +
        "--paper:#f7f9fc;--card:#fff;--ink:#182638;--muted:#596a7d;--line:#dbe2ec;" +
        "--ok:#2f7a51;--ok-bg:#e9f3ed;--bad:#a12b35;--bad-bg:#fff0f1;" +
        "--warn:#8a5a12;--warn-bg:#fdf3e2;--info:#23548e;--info-bg:#e9f0fa;" +
        "--btn:#183c69;--btn-hover:#244f84;" +
        "color-scheme:light dark}" +
        "@media (prefers-color-scheme:dark){:root{" +
        "--paper:#0a1220;--card:#121d2e;--ink:#e6edf6;--muted:#9fb0c5;--line:#24344b;" +
        "--ok:#7fd1a2;--ok-bg:#12301f;--bad:#f2a0a8;--bad-bg:#3a161b;" +
        "--warn:#f0c27a;--warn-bg:#35270f;--info:#9cc4ff;--info-bg:#132a47;" +
        "--btn:#2f6bb5;--btn-hover:#3b7cc8}}" +
        "*{box-sizing:border-box;margin:0;padding:0}" +
        "html,body{min-height:100%}" +
        "body{background:var(--paper);color:var(--ink);" +
        "font:16px/1.6 \"Segoe UI\",system-ui,-apple-system,\"Helvetica Neue\",Arial,sans-serif;" +
        "-webkit-text-size-adjust:100%}" +
        ".page{min-height:100vh;display:grid;grid-template-columns:minmax(0,5fr) minmax(0,7fr)}" +
        ".brand-panel{background:var(--navy);color:#f7f9fc;padding:48px clamp(28px,5vw,72px);" +
        "display:flex;flex-direction:column;gap:40px}" +
        ".brand{display:flex;align-items:center;gap:12px;font-size:19px;font-weight:600;" +
        "letter-spacing:-.2px}" +
        ".mark{flex-shrink:0;display:block;width:32px;height:32px;border-radius:7px}" +
        ".intro{margin-top:auto}" +
        ".eyebrow{display:flex;align-items:center;gap:10px;" +
        "font:12px/1.6 ui-monospace,\"Cascadia Mono\",Consolas,monospace;letter-spacing:.1em;" +
        "color:#aabdd5;margin-bottom:18px}" +
        ".dot{width:6px;height:6px;border-radius:50%;background:var(--accent);flex-shrink:0}" +
        ".lead{font-size:clamp(24px,2.6vw,34px);line-height:1.25;letter-spacing:-.6px;" +
        "font-weight:500;max-width:440px}" +
        ".local{margin-top:auto;border-top:1px solid var(--navy-line);padding-top:20px;" +
        "font-size:13px;color:var(--navy-text);max-width:440px}" +
        ".panel{display:flex;align-items:center;justify-content:center;" +
        "padding:48px clamp(20px,5vw,72px)}" +
        ".card{width:100%;max-width:480px;background:var(--card);border:1px solid var(--line);" +
        "border-radius:10px;padding:36px 36px 32px;box-shadow:0 18px 50px -28px rgba(13,24,41,.35);" +
        "overflow-wrap:anywhere}" +
        ".status{display:flex;align-items:center;gap:12px;margin-bottom:20px}" +
        ".icon{width:40px;height:40px;border-radius:50%;display:flex;align-items:center;" +
        "justify-content:center;flex-shrink:0;color:var(--tone);background:var(--tone-bg)}" +
        ".icon svg{display:block}" +
        ".state{font:12px/1.4 ui-monospace,\"Cascadia Mono\",Consolas,monospace;" +
        "letter-spacing:.1em;color:var(--tone)}" +
        ".success{--tone:var(--ok);--tone-bg:var(--ok-bg)}" +
        ".failure{--tone:var(--bad);--tone-bg:var(--bad-bg)}" +
        ".cancelled,.expired{--tone:var(--warn);--tone-bg:var(--warn-bg)}" +
        ".inprogress,.invalid{--tone:var(--info);--tone-bg:var(--info-bg)}" +
        "h1{font-size:30px;line-height:1.2;letter-spacing:-.8px;font-weight:600;" +
        "margin-bottom:12px}" +
        ".message{color:var(--muted);font-size:16px}" +
        ".reason{margin-top:22px;padding:14px 16px;border-left:3px solid var(--tone);" +
        "background:var(--tone-bg);border-radius:0 6px 6px 0;font-size:15px}" +
        ".label{font:11px/1.5 ui-monospace,\"Cascadia Mono\",Consolas,monospace;" +
        "letter-spacing:.1em;text-transform:uppercase;color:var(--muted);margin-bottom:4px}" +
        ".reason .label{color:var(--tone)}" +
        ".next{margin-top:26px;padding-top:22px;border-top:1px solid var(--line)}" +
        ".step{font-size:17px;font-weight:600}" +
        ".button{display:inline-flex;align-items:center;justify-content:center;gap:4px;" +
        "margin-top:14px;min-height:46px;padding:12px 22px;border-radius:4px;" +
        "background:var(--btn);color:#fff;font-size:16px;font-weight:600;text-decoration:none}" +
        ".button:hover{background:var(--btn-hover)}" +
        ".button:focus-visible{outline:3px solid #2f78d6;outline-offset:2px}" +
        ".detail{color:var(--muted);font-size:14px;margin-top:10px}" +
        ".step+.detail{margin-top:2px}" +
        "@media (max-width:820px){" +
        ".page{grid-template-columns:1fr;grid-template-rows:auto 1fr}" +
        ".brand-panel{padding:22px 16px 26px;gap:18px}" +
        ".intro{margin-top:0}" +
        ".eyebrow{margin-bottom:10px}" +
        ".lead{font-size:20px}" +
        ".local{display:none}" +
        ".panel{align-items:flex-start;padding:20px 16px 32px}" +
        ".card{padding:26px 20px 24px}" +
        "h1{font-size:25px}" +
        ".button{display:flex;width:100%}}";

    /* The inline style carries an inline digest so the served CSP can allowlist
    exactly this page instead of any inline style. */
    private static string StyleHash =>
        "sha256-" + Convert.ToBase64String(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Css)));

    /// <summary>
    /// Static initializers run in declaration order, so this must stay above SecurityHeaders, which
    /// reads it. With default-src 'none' the page cannot load scripts, images or web fonts; the
    /// icons are inline SVG and the font stacks name only locally installed fonts.
    /// </summary>
    public static string ContentSecurityPolicy { get; } =
        "default-src 'none'; style-src '" + StyleHash + "'; base-uri 'none'; form-action 'none'; frame-ancestors 'none'";

    /* The headers every final browser-return response carries; sensitive
    responses stay out of caches. */
    public static IReadOnlyList<KeyValuePair<string, string>> SecurityHeaders { get; } =
    [
        new("X-Content-Type-Options", "nosniff"),
        new("Content-Security-Policy", ContentSecurityPolicy),
        new("Referrer-Policy", "no-referrer"),
        new("Cache-Control", "no-store, private"),
        new("X-Frame-Options", "DENY")
    ];

    /// <summary>
    /// instanceName picks the URL scheme: "customer" gives synovik, "preview" gives
    /// synovik-preview, and any other value gives synovik-dev. Caller-supplied text goes through
    /// HtmlEncode, while the icons, state label and tone class come from fixed strings.
    /// </summary>
    public string Render(string instanceName = "customer")
    {
        // The state label is the small caption beside the icon; the default arm covers every State
        // value not listed here.
        var (state, icon) = State switch
        {
            BrowserReturnState.Success => ("authorized", SuccessIcon),
            BrowserReturnState.Failure => ("failed", FailureIcon),
            BrowserReturnState.Cancelled => ("cancelled", CancelIcon),
            BrowserReturnState.Expired => ("expired", ExpiredIcon),
            BrowserReturnState.InProgress => ("check the final response", ExpiredIcon),
            _ => ("invalid", PendingIcon),
        };
        // The lower-cased enum name becomes the card's CSS class, so InProgress becomes inprogress
        // and picks the info tone. A new state needs a matching class in Css to get its colours.
        var tone = State.ToString().ToLowerInvariant();

        /* A successful result shows no reason, even when one was supplied. */
        var reason = string.IsNullOrWhiteSpace(Reason) || State == BrowserReturnState.Success
            ? ""
            : "<p class=\"reason\"><span class=\"label\">Reason</span>" + HtmlEncode(Reason) + "</p>";

        /* Each instance opens the application through its own URL scheme. */
        var scheme = instanceName switch
        {
            "customer" => AppScheme,
            "preview" => AppScheme + "-preview",
            _ => AppScheme + "-dev",
        };
        string? returnLink = ReturnLink switch
        {
            LicensingLink => scheme + "://licensing",
            CTraderLink => scheme + "://brokers/ctrader",
            _ => null,
        };

        // With no NextStep and no link, a generic instruction fills the step. With a link and no
        // NextStep, the step line is dropped and the button stands alone, so step and button are
        // never both empty.
        var next = NextStep ?? (returnLink is null ? "Return to the application" : null);
        var step = next is null ? "" : "<p class=\"step\">" + HtmlEncode(next) + "</p>";
        var button = returnLink is null ? "" : $"<a class=\"button\" href=\"{HtmlEncode(returnLink)}\">Back to {ProductName}</a>";
        // content "0;url=…" asks the browser to follow the app link at once, and the visible
        // button remains as a fallback.
        var openApp = OpenAppOnSuccess && State == BrowserReturnState.Success && returnLink is not null
            ? "<meta http-equiv=\"refresh\" content=\"0;url=" + HtmlEncode(returnLink) + "\">"
            : "";
        var nextDetail = string.IsNullOrWhiteSpace(NextStepDetail) ? "" : "<p class=\"detail\">" + HtmlEncode(NextStepDetail) + "</p>";

        // This is a starting capacity only; the builder grows as needed if the page is longer.
        var sb = new System.Text.StringBuilder(8 * 1024);
        // The style element must contain Css byte for byte with nothing added inside it, or its
        // digest no longer matches the policy and the browser ignores the styling. The title reads
        // as Title, a dash, then the product name.
        sb.Append("<!DOCTYPE html><html lang=\"en\"><head>")
          .Append("<meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">")
          .Append("<meta name=\"robots\" content=\"noindex\"><meta name=\"referrer\" content=\"no-referrer\">")
          .Append(openApp)
          .Append("<title>").Append(HtmlEncode(Title)).Append(" — ").Append(ProductName).Append("</title>")
          .Append("<meta name=\"color-scheme\" content=\"light dark\">")
          .Append("<style>").Append(Css).Append("</style></head><body>");
        // The card's aria-labelledby value s points to the h1 with id s, so the two must change
        // together; role=status lets assistive technology announce the result.
        sb.Append("<div class=\"page\"><section class=\"brand-panel\" aria-label=\"Local brokerage login\"><div class=\"brand\">")
          .Append("<svg class=\"mark\" viewBox=\"0 0 32 32\" aria-hidden=\"true\" focusable=\"false\"><rect width=\"32\" height=\"32\" rx=\"7\" fill=\"#8dbbff\"/></svg>")
          .Append("<span>").Append(ProductName).Append("</span></div><div class=\"intro\"><div class=\"eyebrow\"><span class=\"dot\"></span>")
          .Append(HtmlEncode(Service.ToUpperInvariant())).Append("</div>")
          .Append("<p class=\"lead\">").Append(ProductName).Append(" local brokerage login</p></div>")
          .Append("<p class=\"local\">").Append(ProductName).Append(" holds the credential only until this login completes.</p></section>")
          .Append("<main class=\"panel\"><section class=\"card " + tone + "\" role=\"status\" aria-labelledby=\"s\">")
          .Append("<div class=\"status\"><span class=\"icon\">" + icon + "</span>")
          .Append("<span class=\"state\">").Append(state).Append("</span></div>")
          .Append("<h1 id=\"s\">" + HtmlEncode(Title) + "</h1>")
          .Append("<p class=\"message\">" + HtmlEncode(Message) + "</p>")
          .Append(reason);
        // The next block is always emitted and always holds at least a step line or a button, kept
        // apart from the message by the .next border.
        sb.Append("<div class=\"next\">")
          .Append(step)
          .Append(button)
          .Append(nextDetail)
          .Append("</div>");
        sb.Append("</section></main></div></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Single encoding point for text from the record and the caller, including the return link
    /// placed inside the href and the refresh URL.
    /// </summary>
    private static string? HtmlEncode(string? value) => WebUtility.HtmlEncode(value);
}
