using Belretor.WritingSkills;

// Prints the bundled writing-skill guidance for the task type given on the command line.
if (args.Length != 1)
{
	Console.Error.WriteLine("Usage: WritingSkillsExample <task-type>");
	return 1;
}
var skills = WritingSkillSelection.Select(WritingSkillCatalog.LoadBundled(), args[0]);
Console.Write(WritingSkillSelection.BuildGuidance(skills));
return 0;
