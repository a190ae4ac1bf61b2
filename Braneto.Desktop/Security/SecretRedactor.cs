using System.Text.RegularExpressions;

namespace Braneto.Desktop.Security;

/// <summary>
/// Masks things that recognisably are secrets before output is written to the
/// on-screen transcript or the persisted command history.
///
/// This is a deliberately heuristic <b>last defence</b>: a user can invent a
/// password that matches nothing, and no pattern list can forbid that.
///
/// It covers secrets in command output such as
/// <c>gh auth status --show-token</c>, <c>kubectl get secret -o yaml</c>, <c>env</c>,
/// <c>Get-ChildItem env:</c>, and credentials written into commands by hand.
/// </summary>
internal static partial class SecretRedactor
{
    /// <summary>What a redacted value becomes.</summary>
    public const string Mask = "[redacted]";

    private const string NameGroup = "name";

    // Three shapes account for the secrets that actually leak, and each exists
    // because others slip past:
    //
    //   FLAG <-> VALUE       a sink that <i>names</i> the secret beside the
    //                        value.
    //   LABEL `:`/`=` VALUE  <i>labelled</i> output: `Token: ghp_…`, `aws_secret_access_key=…`.
    //   VALUE · `value`      <i>positional</i> output, where no label exists at
    //                        all — `echo hunter2 | sudo chpasswd`, `mysql -php`.
    //
    // All three are the same idea seen from different sides of the pair:
    // something <i>certainly</i> a secret, next to a value it identifies.
    //
    // `Value` is a double- or single-quoted string, or a bare word that stops at
    // whitespace, quotes and shell punctuation.
    private const string Value = @"(?:""(?<value>[^""\n]+)""|'(?<value>[^'\n]+)'|(?<value>[^\s""';|&()]+))";

    /// <summary>
    /// One alternation of everything certain enough to mask on its own, so
    /// where a run of text contains several they all match in one scan.
    /// </summary>
    [GeneratedRegex(
        "-----BEGIN [A-Z ]*PRIVATE KEY-----[\\s\\S]*?(?:-----END [A-Z ]*PRIVATE KEY-----|$)|" +
        @"\b(?:ghp|gho|ghu|ghs|ghr)_[A-Za-z0-9]{30,}|" + // GitHub
        @"\bgithub_pat_[A-Za-z0-9_]{40,}|" +
        @"\bglpat-[A-Za-z0-9_-]{20,}|" + // GitLab
        @"\bnpm_[A-Za-z0-9]{36}\b|" + // npm
        @"\bhf_[A-Za-z0-9]{30,}|" + // Hugging Face
        @"\bdop_v1_[a-f0-9]{64}\b|" + // DigitalOcean
        @"\bSG\.[A-Za-z0-9_-]{22}\.[A-Za-z0-9_-]{43}|" + // SendGrid
        @"\b(?:AKIA|ASIA)[A-Z0-9]{16}\b|" + // AWS access key (base32)
        @"\bxox[abposr]-[A-Za-z0-9-]{10,}|" + // Slack
        @"\bxapp-[A-Za-z0-9-]{10,}|" +
        @"\b[rs]k_(?:live|test)_[A-Za-z0-9]{16,}|" + // Stripe
        @"\bsk-(?:proj-|ant-)?[A-Za-z0-9_-]{20,}|" + // OpenAI / Anthropic
        @"\bAIza[0-9A-Za-z_-]{35}\b|" + // Google
        @"\beyJ[A-Za-z0-9_-]{8,}\.eyJ[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}")] // JWT
    private static partial Regex Tokens();

    /// <summary>
    /// `net user NAME PASSWORD [/ADD]` and `net use \\server\share PASSWORD
    /// /USER:…` — a command <i>name</i>, then two words, and only the second
    /// is the secret. The lookahead is the whole point: `net user IUSR /ADD`
    /// and `net use Z: \\server\share /delete` carry no secret, so a word
    /// starting with `/` or `*` is left alone.
    /// </summary>
    [GeneratedRegex(
        @"\bnet[ \t]+(?:user[ \t]+(?!/)[^\s/]+|use[ \t]+(?:[a-z]:[ \t]+|\*[ \t]+)?\\\\\S+)" +
        @"[ \t]+(?![*/])" + Value,
        RegexOptions.IgnoreCase)]
    private static partial Regex NetUser();

    [GeneratedRegex(
        @"(?<=\s)--?[\w-]*(?:password|passwd|passphrase|pwd|secret|token|api-?key|credential)(?:[=:]|[ \t]+)(?!-)" + Value,
        RegexOptions.IgnoreCase)]
    private static partial Regex PasswordFlags();

    /// <summary>
    /// `mysql -psecret`, `sshpass -p secret`, `docker login -p secret`: the
    /// value after a short <c>-p</c>, glued to it or after a space. A <c>-p</c>
    /// followed by another flag is left alone.
    /// </summary>
    [GeneratedRegex(
        @"\b(?:mysql\w*|mariadb\w*|sshpass|" +
        @"mongo(?:sh|dump|restore|import|export)?|(?:docker|podman|nerdctl|helm[ \t]+registry)[ \t]+login)" +
        @"\b[^\n|;&]*?[ \t]-p[ \t]*(?!-)" + Value)]
    private static partial Regex ShortPasswordFlag();

    /// <summary>
    /// `ConvertTo-SecureString 'swordfish' -AsPlainText -Force`, however the
    /// switches are ordered and cased. <c>ConvertTo-SecureString $pw</c> is the
    /// same call with no literal in it; its variable is tracked instead.
    /// </summary>
    [GeneratedRegex(
        @"\bConvertTo-SecureString(?:[ \t]+-(?:AsPlainText|Force|String)\b)*[ \t]+(?!-)" + Value,
        RegexOptions.IgnoreCase)]
    private static partial Regex SecureString();

    /// <summary>
    /// `New-Object System.Management.Automation.PSCredential "svc", 'secret'`
    /// and `([PSCredential]::new($user, "secret"))` — a credential is two
    /// values, and the user comes <i>first</i>, so the secret is the second.
    /// </summary>
    [GeneratedRegex(
        @"\bPSCredential\]?(?:::new)?[ \t]*\(?[ \t]*(?:""[^""\n]*""|'[^'\n]*'|\$[\w:]+)[ \t]*,[ \t]*" + Value,
        RegexOptions.IgnoreCase)]
    private static partial Regex PsCredential();

    [GeneratedRegex(@"(?<=\s)(?:-u|--user)[ \t]+[""']?[^\s:""']+:" + Value)] // curl/docker/mysql
    private static partial Regex UserColonPassword();

    [GeneratedRegex(@"(?<=\s)/(?:pass|password|pwd)[:=]" + Value, RegexOptions.IgnoreCase)] // Windows net use
    private static partial Regex SlashPassword();

    /// <summary>
    /// `echo hunter2 | sudo -S`, `printf %s p | chpasswd`, `$p | passwd`: a
    /// value with <i>no</i> label, only what it is being piped <i>into</i>.
    /// The leading <c>echo</c>/<c>printf</c>/<c>Write-Output</c> is consumed so
    /// the flag the command itself takes (<c>echo -n</c>) is not mistaken for
    /// the value.
    /// </summary>
    [GeneratedRegex(
        @"(?:\b(?:echo|printf|Write-Output)[ \t]+(?:-n[ \t]+)?)?" + Value +
        @"(?=[ \t]*\|[ \t]*(?:sudo\b[^\n|]*[ \t]-S\b|[^\n|]*--password-stdin|chpasswd|passwd\b|ConvertTo-SecureString))",
        RegexOptions.IgnoreCase)]
    private static partial Regex PipedPassword();

    /// <summary>
    /// `curl -H 'Authorization: Bearer tok…'`. The length floor is what keeps
    /// `Basic Authentication`/`Bearer Token` — documentation, not
    /// credentials — out of the net.
    /// </summary>
    [GeneratedRegex(@"\b(?:Bearer|Basic)[ \t]+(?<value>[A-Za-z0-9._~+/-]{16,}=*)")]
    private static partial Regex AuthHeader();

    [GeneratedRegex(
        @"\b[\w.-]*(?:password|passwd|passphrase|pass|pwd|secret|token|api[_-]?key|access[_-]?key|account[_-]?key|private[_-]?key|client[_-]?secret|sharedaccesskey|credentials?|sig)\b[""']?" +
        @"[ \t]*[:=][ \t]*(?!=)(?:""(?<value>[^""\n]+)""|'(?<value>[^'\n]+)'|(?<value>[^\s""';,&()]{4,}))",
        RegexOptions.IgnoreCase)]
    private static partial Regex Assignments();

    [GeneratedRegex(@"\b[a-z][a-z0-9+.-]*://[^\s:/@]+:(?<value>[^\s@/]+)(?=@)", RegexOptions.IgnoreCase)]
    private static partial Regex UrlCredentials();

    /// <summary>
    /// A value that is only a variable reference. The name is captured so that
    /// assignments to it elsewhere in the text are masked instead.
    /// </summary>
    [GeneratedRegex(@"^(?:\$\{?(?:env:)?(?<name>\w+)\}?|%(?<name>\w+)%)$", RegexOptions.IgnoreCase)]
    private static partial Regex Variable();

    /// <summary>
    /// A value that is only a PowerShell command name (Verb-Noun): it is what
    /// produces the secret, not the secret itself.
    /// </summary>
    [GeneratedRegex(@"^[A-Z][a-z]+-[A-Z]\w+$")]
    private static partial Regex Cmdlet();

    // Every spelling of a credential, NAMED before its VALUE. `net` is special:
    // it takes a command name first, so its secret is the second argument.
    //
    // A command may carry more than one of these — `docker login -u hub-user
    // -p hunter2` has both — so the user is passed and the secret still falls
    // to the next pattern in line.
    private static readonly Regex[] Sinks =
    [
        NetUser(), // Windows net user / net use
        PasswordFlags(), // --password hunter2, --api-key …, --token …
        ShortPasswordFlag(), // mysql -phunter2, sshpass -p hunter2
        SecureString(), // ConvertTo-SecureString 'x' -AsPlainText
        PsCredential(), // New-Object PSCredential "svc", 'secret'
        UserColonPassword(), // curl -u user:pass, docker -u, mysql -u
        SlashPassword(), // net use /pass:…
        PipedPassword(), // echo … | sudo -S
        AuthHeader(), // -H 'Authorization: Bearer …'
    ];

    /// <summary>
    /// Replaces anything recognisable as a secret with <see cref="Mask"/>. Where
    /// a secret is only referenced through a variable — `--password $PW` — the
    /// variable's name is remembered and its assignments (`PW=…`) anywhere in
    /// the text are masked too.
    /// </summary>
    public static string Redact(string text)
    {
        var tainted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        text = Tokens().Replace(text, Mask); // before Assignments eats it

        foreach (var sink in Sinks)
        {
            text = sink.Replace(text, m => MaskValue(m, tainted));
        }

        text = Assignments().Replace(text, m => MaskValue(m, tainted));
        text = RedactTainted(text, tainted);
        return UrlCredentials().Replace(text, m => MaskValue(m, tainted));
    }

    /// <summary>
    /// Masks the whole joined block rather than each line on its own, so a
    /// multi-line value — a PEM key, a credential sitting on the line after its
    /// label — is matched in full.
    /// </summary>
    public static IReadOnlyList<string> Redact(IReadOnlyList<string> lines) =>
        Redact(string.Join('\n', lines)).Split('\n');

    /// <summary>
    /// Replaces the value in place, keeping the key, the flag and the
    /// separator — so the user still sees `--password [redacted]` rather than
    /// a command that no longer resembles what they ran.
    /// </summary>
    private static string MaskValue(Match m, HashSet<string> tainted)
    {
        var value = m.Groups["value"];
        if (value.Value.Contains(Mask) || Cmdlet().IsMatch(value.Value))
            return m.Value;

        // A value that only references a variable is not the secret itself:
        // remember the name so its assignments are masked instead.
        var reference = Variable().Match(value.Value);
        if (reference.Success)
        {
            tainted.Add(reference.Groups[NameGroup].Value);
            return m.Value;
        }

        var offset = value.Index - m.Index;
        return m.Value[..offset] + Mask + m.Value[(offset + value.Length)..];
    }

    /// <summary>
    /// Masks every assignment to one of the remembered variable names, so that
    /// `--password $PW` makes `export PW=hunter2`, `set PW=hunter2` or
    /// `$env:PW = 'hunter2'` elsewhere in the text a secret too. Masking may
    /// remember further names, so this repeats until no new name turns up.
    /// </summary>
    private static string RedactTainted(string text, HashSet<string> tainted)
    {
        var checkedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (true)
        {
            var unchecked_ = tainted.Except(checkedNames).ToList();
            if (unchecked_ is not [_, ..])
                return text;
            checkedNames.UnionWith(unchecked_);

            var names = string.Join('|', unchecked_.Select(Regex.Escape));
            var assignment = new Regex(
                $@"(?<![\w-])(?:\$\{{?(?:env:)?|set[ \t]+""?|export[ \t]+)?(?:{names})\}}?[ \t]*=[ \t]*(?!=)" + // PowerShell / Windows / POSIX
                Value,
                RegexOptions.IgnoreCase);
            text = assignment.Replace(text, m => MaskValue(m, tainted));
        }
    }
}
