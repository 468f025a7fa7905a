/*
 * One text replacement plus selection values; ApplyTo removes Remove characters at Offset, then
 * inserts there.
 */
namespace Belretor.Desktop.Editing;
public readonly record struct ManuscriptEdit(int Offset,int Remove,string Insert,int SelectionStart,int SelectionLength){public string ApplyTo(string text)=>text.Remove(Offset,Remove).Insert(Offset,Insert);}
