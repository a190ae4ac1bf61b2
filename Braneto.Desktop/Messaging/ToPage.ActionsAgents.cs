namespace Braneto.Desktop.Messaging;

/// Messages the host sends to the frontend. Wire name is the string
/// literal each Type property returns.
internal static partial class ToPage {
	internal sealed record ActionFailed (string Name, string Message) : IHostMessage {
		public static string Type => "action:failed";

		public void Deconstruct (out string Name, out string Message) { Name = this.Name; Message = this.Message; }
	}
	internal sealed record ActionDefaults (IReadOnlyList<ActionSetting> Actions) : IHostMessage {
		public static string Type => "action:defaults";

		public void Deconstruct (out IReadOnlyList<ActionSetting> Actions) { Actions = this.Actions; }
	}
	internal sealed record AgentRulesList (string Folder, IReadOnlyList<AgentRuleView> Rules, string File, int Existing) : IHostMessage {
		public static string Type => "agentRules:list";

		public void Deconstruct (out string Folder, out IReadOnlyList<AgentRuleView> Rules, out string File, out int Existing) { Folder = this.Folder; Rules = this.Rules; File = this.File; Existing = this.Existing; }
	}
	internal sealed record AgentRulesCopied (int Count, string File, string Error = null) : IHostMessage {
		public static string Type => "agentRules:copied";

		public void Deconstruct (out int Count, out string File, out string Error) { Count = this.Count; File = this.File; Error = this.Error; }
	}
	internal sealed record PolledAgent (string Id, string State, string Message, string Session) : IHostMessage {
		public static string Type => "agent";
		public string Source => "poll";

		public void Deconstruct (out string Id, out string State, out string Message, out string Session) { Id = this.Id; State = this.State; Message = this.Message; Session = this.Session; }
	}
	internal sealed record HookedAgent (string Id, string State, string Event, string Tool, string Message, string Reason, string Session, string Target, string Folder, string Prompt = null, string Agent = "claude") : IHostMessage {
		public static string Type => "agent";
		public string Source => "hooks";

		public void Deconstruct (out string Id, out string State, out string Event, out string Tool, out string Message, out string Reason, out string Session, out string Target, out string Folder, out string Prompt, out string Agent) { Id = this.Id; State = this.State; Event = this.Event; Tool = this.Tool; Message = this.Message; Reason = this.Reason; Session = this.Session; Target = this.Target; Folder = this.Folder; Prompt = this.Prompt; Agent = this.Agent; }
	}
#if LEFT_OUT // a copy: ToPage.SubagentRow is built from ToPage.cs
	internal sealed partial record SubagentRow (string Id, string Event, string AgentId, string AgentType, string ToolUseId, string Description, string SubagentType, bool Background, string LaunchedId, string Tool, string Target, string Message, string Session) : IHostMessage {
	}
#endif
}
