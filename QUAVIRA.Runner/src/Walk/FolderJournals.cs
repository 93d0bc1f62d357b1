using QUAVIRA.Content.Journal;
using QUAVIRA.Content.Saves;

namespace QUAVIRA.Runner.Walk;

/// <summary>The journal store over the working folder's files, each slot kept under its journal file name.</summary>
internal sealed class FolderJournals(Func<WorkingFiles> folder) : IJournalStore
{
	/// <summary>
	/// The folder is asked anew on each call, so a replaced set of working files is used from then
	/// on.
	/// </summary>
	public byte[]? Read(int slot) => folder().Files.File(JournalFile.FileName(slot));
	public void Write(int slot, byte[] bytes) => folder().Files.Set(JournalFile.FileName(slot), bytes);
}
