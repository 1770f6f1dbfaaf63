namespace JobModifier
{
	public class HeaderModification
	{
		public readonly string Pattern;
		public readonly string Substitution;
		public readonly string ReplaceableSubstitution;
		public readonly bool AddWhenNotFoundBeforeInsertionLine;

		public HeaderModification(string pattern, string substitution, bool addWhenNotFoundBeforeInsertionLine)
		{
			Pattern = pattern;
			Substitution = substitution;
			// Dollars characters ($) in the substitution string require special treatment for
			// direct .NET String.Replace() usages. We have to double the '$' characters, 
			// otherwise it treats them as pointing into regex groups and does not matter that
			// we don't even use regular expressions!
			ReplaceableSubstitution = substitution.Replace("$", "$$");

			AddWhenNotFoundBeforeInsertionLine = addWhenNotFoundBeforeInsertionLine;
		}
	}
}
