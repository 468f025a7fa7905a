/*
 * Holds the identifiers of one report and rejects values that cannot name one.
 */
namespace Belretor.Desktop.Library;

public sealed record ReportIdentity(Guid LibraryId, Guid BookId, string Kind, Guid? RunId)
{
	public void Validate()
	{
		// A null RunId passes, but an empty one fails; Kind must match "review" or "pulse"
		// exactly, case included.
		if (LibraryId == Guid.Empty || BookId == Guid.Empty || RunId == Guid.Empty || Kind is not ("review" or "pulse"))
			throw new InvalidDataException("Invalid report identity.");
	}
}
