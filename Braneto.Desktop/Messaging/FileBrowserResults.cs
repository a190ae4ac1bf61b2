using System.Collections.Generic;

namespace Braneto.Desktop.Messaging;

internal static partial class ToPage
{
	// A search of the whole scrollback.
	internal sealed partial record EarlierFound : IHostMessage
	{
		/// <summary>
		/// The out parameters fix the order for positional patterns and tuple-style deconstruction:
		/// request id first, then hits.
		/// </summary>
		public void Deconstruct(out string RequestId, out IReadOnlyList<EarlierHit> Hits)
		{
			RequestId = this.RequestId;
			Hits = this.Hits;
		}
	}

	// A slice of bounded scrollback.
	internal sealed record EarlierTailLines(string RequestId, IReadOnlyList<string> Lines) : IHostMessage
	{
		public static string Type => "earlier:tail";
	}

	// One level of a directory and its entries.
	internal sealed record FilesListing(string RequestId, string Path, object Entries) : IHostMessage
	{
		public static string Type => "files:listing";
	}

	// The failed side of one level of a directory.
	internal sealed record FilesListingFailed(string RequestId, string Message) : IHostMessage
	{
		/// <summary>
		/// Shares its type with FilesListing, so Ok being false is what tells the two apart.
		/// </summary>
		public static string Type => "files:listing";

		public bool Ok => false;
	}

	// A folder's whole subtree, listed ahead of a transfer; or the
	// error met while listing it.
	internal sealed record FilesTree(string RequestId, IReadOnlyList<TreeBranch> Branches, string? Error = null) : IHostMessage
	{
		public static string Type => "files:tree";
	}

	// A transfer seen through to the end.
	internal sealed record FilesDone(string RequestId, string Local) : IHostMessage
	{
		/// <summary>
		/// Done, copied, saved and both failures all go out as "files:done"; Ok and the fields
		/// present separate them.
		/// </summary>
		public static string Type => "files:done";

		public bool Ok { get; } = true;
	}

	// A transfer that never made it. The message is what went
	// wrong.
	internal sealed record FilesFailed(string RequestId, string Message) : IHostMessage
	{
		public static string Type => "files:done";

		public bool Ok => false;
	}

	// One file copied.
	internal sealed record FilesCopied(string RequestId, string File) : IHostMessage
	{
		public static string Type => "files:done";

		public bool Ok { get; } = true;
	}

	// A single file that could not be copied, and why.
	internal sealed record FilesCopyFailed(string RequestId, string File, string Message) : IHostMessage
	{
		public static string Type => "files:done";

		/// <summary>
		/// Always false, unlike FilesCopied, which carries the same type.
		/// </summary>
		public bool Ok => false;
	}

	// One file saved, and where it went locally.
	internal sealed partial record FilesSaved(string RequestId, string File, string Local) : IHostMessage
	{
		public static string Type => "files:done";

		public bool Ok { get; } = true;
	}
}
