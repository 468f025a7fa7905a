/*
 * Computes markdown toggle edits for a text, a selection start and a length, and returns a
 * ManuscriptEdit naming the span to replace, its replacement and the selection afterwards; the
 * input string itself is not changed. Apply clamps the range and widens it over surrogate pairs,
 * then dispatches by mark. Bold, code and underline wrap or unwrap the trimmed selection, italic
 * inspects asterisk and underscore runs, and link wraps the selection or strips the link around
 * it. Heading, quote and list go through Split, Overlapping and MapLines to rewrite whole lines,
 * while scene breaks are inserted or removed with blank-line padding in the text's own newline
 * style. Every method is static and no state is shared.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Belretor.Desktop.Editing;

/// <summary>Pure markdown wrapping/unwrapping applied to the code editor.
/// It edits only the selected text or the caret's source line, preserves
/// nested/surrounding emphasis, and toggles block syntax.</summary>
public static partial class ManuscriptFormat
{
    /// <summary>Returns the replacement for a marker action. Applying a mark
    /// that is already present removes it.</summary>
    public static ManuscriptEdit Apply(string text,int start,int length,ManuscriptMark mark,int headingLevel=1)
    {
        // A null text is treated as empty, and the range is then clamped into it so later
        // Substring and span calls stay in bounds; for a 5-character text, start 3 with length 10
        // becomes length 2, and start 9 becomes 5 with length 0.
        string value=text??"";
        if(start<0)start=0;
        if(start>value.Length)start=value.Length;
        if(length<0)length=0;
        if(start+length>value.Length)length=value.Length-start;
        (start,length)=ExpandSurrogates(value,start,length);
        // Heading, quote and list pass MapLines a predicate that decides removal (every non-empty
        // touched line already carries the mark) and a per-line mapper; any other enum value
        // throws.
        return mark switch
        {
            ManuscriptMark.Bold => Wrap(value,start,length,"**","**"),
            ManuscriptMark.Italic => Emphasis(value,start,length),
            ManuscriptMark.Underline => WrapTag(value,start,length,"u"),
            ManuscriptMark.Code => Wrap(value,start,length,"`","`"),
            ManuscriptMark.Link => Link(value,start,length),
            ManuscriptMark.Heading => MapLines(value,start,length,
                lines=>lines.All(line=>HeadingLevel(line)==headingLevel),
                (line,remove)=>Heading(line,headingLevel,remove)),
            ManuscriptMark.Quote => MapLines(value,start,length,lines=>lines.All(IsQuote),
                (line,remove)=>remove?Unquote(line):IsQuote(line)?line:"> "+line),
            ManuscriptMark.List => MapLines(value,start,length,lines=>lines.All(IsList),
                (line,remove)=>remove?Unlist(line):IsList(line)?line:"- "+line),
            ManuscriptMark.SceneBreak => Scene(value,start,length),
            _ => throw new ArgumentOutOfRangeException(nameof(mark))
        };
    }

    /// <summary>
    /// Bold and code pass single as false, so only the given marker is checked and it is used on
    /// both sides of the selection.
    /// </summary>
    static ManuscriptEdit Wrap(string text,int start,int length,string open,string close)
        => WrapEither(text,start,length,open,close,false);

    /// <summary>Wraps with a marker, or removes it when the selection is already
    /// wrapped. When <paramref name="single"/> is set, an alternate marker is also
    /// recognized as an existing wrap.</summary>
    static ManuscriptEdit WrapEither(string text,int start,int length,string open,string alternate,bool single=true)
    {
        if(TryUnwrap(text,start,length,open,open,out var pair))return pair;
        if(single&&TryUnwrap(text,start,length,alternate,alternate,out var swap))return swap;
        // Re-check after trimming surrounding whitespace from the selection.
        (var innerStart,var innerLength)=Trim(text,start,length);
        // The trimmed retry lets a selection such as ' **x** ' with its outer spaces still unwrap.
        if((innerStart!=start||innerLength!=length)&&TryUnwrap(text,innerStart,innerLength,open,open,out pair))return pair;
        if(single&&(innerStart!=start||innerLength!=length)&&TryUnwrap(text,innerStart,innerLength,alternate,alternate,out swap))return swap;
        // A blank or empty selection inserts an empty marker pair at its end and puts the caret
        // between them, e.g. bold gives '****' with the caret after the first two asterisks;
        // selected whitespace stays in place.
        if(innerLength==0){int c=start+length;return new ManuscriptEdit(c,0,open+open,c+open.Length,0);}
        string value=text.Substring(innerStart,innerLength);
        // Only the trimmed text is wrapped, so surrounding spaces stay outside the markers, and
        // the new selection covers the original words just after the opening marker.
        return new ManuscriptEdit(innerStart,innerLength,open+value+open,innerStart+open.Length,innerLength);
    }

    static bool TryUnwrap(string text,int start,int length,string open,string close,out ManuscriptEdit edit)
    {
        edit=default;
        // Case one: the selection itself begins and ends with the markers and is replaced by its
        // inside, so selecting '**bold**' yields 'bold' selected at the same start.
        if(length>=open.Length+close.Length
            &&text.AsSpan(start,open.Length).SequenceEqual(open.AsSpan())
            &&text.AsSpan(start+length-close.Length,close.Length).SequenceEqual(close.AsSpan())
            &&!MarkerContinues(text,start,length,open))
        {
            int innerLength=length-open.Length-close.Length;
            edit=new ManuscriptEdit(start,length,text.Substring(start+open.Length,innerLength),start,innerLength);
            return true;
        }
        // Case two: the markers sit just outside the selection, so the replaced span widens by a
        // marker on each side; selecting 'bold' in 'a **bold**' replaces from index 2.
        if(!Surrounded(text,start,length,open,close))return false;
        edit=new ManuscriptEdit(start-open.Length,open.Length+length+close.Length,
            text.Substring(start,length),start-open.Length,length);return true;
    }

    static bool Surrounded(string text,int start,int length,string open,string close)
    {
        if(start<open.Length||start+length+close.Length>text.Length)return false;
        if(!text.AsSpan(start-open.Length,open.Length).SequenceEqual(open.AsSpan()))return false;
        if(!text.AsSpan(start+length,close.Length).SequenceEqual(close.AsSpan()))return false;
        // For a one-character marker, a neighbouring copy of the same character means the
        // selection is inside a longer run, so '``x``' with x selected is not taken as a
        // single-backtick wrap.
        if(open.Length==1)
        {
            if(start>=open.Length+1&&text[start-open.Length-1]==open[0])return false;
            if(start+length+close.Length<text.Length&&text[start+length+close.Length]==close[0])return false;
        }
        return true;
    }

    // A run longer than its single marker (e.g. the fence of a `***` rule plus a
    // selected asterisk) is not a wrapped `*x*` even if its bounds match.
    static bool MarkerContinues(string text,int start,int length,string open)
        =>open.Length==1&&length>open.Length*2
            &&(text[start+open.Length]==open[0]||text[start+length-open.Length-1]==open[0]);

    static ManuscriptEdit WrapTag(string text,int start,int length,string tag)
    {
        // Follows the WrapEither order (exact range, trimmed range, then wrap), and an empty
        // selection inserts '<u></u>' with the caret between the tags.
        string open="<"+tag+">",close="</"+tag+">";
        if(TryUnwrapTag(text,start,length,open,close,out var edit))return edit;
        (var innerStart,var innerLength)=Trim(text,start,length);
        if((innerStart!=start||innerLength!=length)
            &&TryUnwrapTag(text,innerStart,innerLength,open,close,out edit))return edit;
        if(innerLength==0){int c=start+length;return new ManuscriptEdit(c,0,open+close,c+open.Length,0);}
        string value=text.Substring(innerStart,innerLength);
        return new ManuscriptEdit(innerStart,innerLength,open+value+close,innerStart+open.Length,innerLength);
    }

    static bool TryUnwrapTag(string text,int start,int length,string open,string close,out ManuscriptEdit edit)
    {
        edit=default;
        // Tags match case-insensitively, so '<U>x</U>' also unwraps, and no neighbouring-character
        // check is made.
        if(length>=open.Length+close.Length
            &&text.AsSpan(start,open.Length).Equals(open.AsSpan(),StringComparison.OrdinalIgnoreCase)
            &&text.AsSpan(start+length-close.Length,close.Length).Equals(close.AsSpan(),StringComparison.OrdinalIgnoreCase))
        {
            int innerLength=length-open.Length-close.Length;
            edit=new ManuscriptEdit(start,length,text.Substring(start+open.Length,innerLength),start,innerLength);
            return true;
        }
        if(start<open.Length||start+length+close.Length>text.Length)return false;
        if(!text.AsSpan(start-open.Length,open.Length).Equals(open.AsSpan(),StringComparison.OrdinalIgnoreCase))return false;
        if(!text.AsSpan(start+length,close.Length).Equals(close.AsSpan(),StringComparison.OrdinalIgnoreCase))return false;
        edit=new ManuscriptEdit(start-open.Length,open.Length+length+close.Length,
            text.Substring(start,length),start-open.Length,length);
        return true;
    }

    static ManuscriptEdit Emphasis(string text,int start,int length)
    {
        (var innerStart,var innerLength)=Trim(text,start,length);
        // Removal is only tried on a non-blank trimmed range, with asterisks checked before
        // underscores, while wrapping always adds asterisks.
        if(innerLength>0&&TryRemoveEmphasis(text,innerStart,innerLength,out var edit))return edit;
        // An empty or blank selection inserts '**' at its end with the caret between, an empty
        // italic pair rather than a bold marker.
        if(innerLength==0){int c=start+length;return new ManuscriptEdit(c,0,"**",c+1,0);}
        string value=text.Substring(innerStart,innerLength);
        return new ManuscriptEdit(innerStart,innerLength,"*"+value+"*",innerStart+1,innerLength);
    }

    // The selection's own asterisks are part of the markup, so inspect the source
    // around it rather than excluding them from either edge. An odd run on both
    // sides of `*italic*` is one nested italic marker; `**bold*` is not italic and
    // an orphaned closing marker never makes the text italic.
    static bool TryRemoveEmphasis(string text,int start,int length,out ManuscriptEdit edit)
        =>TryRemoveMarker(text,start,length,'*',out edit)||TryRemoveMarker(text,start,length,'_',out edit);

    // Accepts runs outside the selection (`**italic**`, `_italic_`) and, when
    // the markers are selected, runs inside it (`*italic*`).
    static bool TryRemoveMarker(string text,int start,int length,char marker,out ManuscriptEdit edit)
    {
        edit=default;
        if(length<=0)return false;
        // If the runs of marker characters directly left and right of the selection are both odd,
        // one italic marker encloses it: '***x***' with x selected loses one asterisk per side and
        // becomes '**x**', while '**x**' with even runs falls through to the inside check.
        int before=Run(text,start,-1,marker),after=Run(text,start+length,1,marker);
        if(before%2==1&&after%2==1)
        {
            edit=new ManuscriptEdit(start-1,length+2,text.Substring(start,length),start-1,length);
            return true;
        }
        // The inside check needs the selection to start and end with the marker; the leading run
        // is clamped to the selection and the trailing run to what remains, so a selected '***'
        // gives 3 and 0 and is rejected, while '*x*' gives 1 and 1.
        if(text[start]!=marker||text[start+length-1]!=marker)return false;
        int leading=Run(text,start,1,marker),trailing=Run(text,start+length,-1,marker);
        if(leading>length)leading=length;
        if(trailing>length-leading)trailing=length-leading;
        if(leading==0||trailing==0||leading%2==0||trailing%2==0)return false;
        // Exactly one marker character leaves each edge even when runs are longer, so '***x***'
        // selected whole becomes '**x**'.
        string value=text.Substring(start+1,length-2);
        edit=new ManuscriptEdit(start,length,value,start,value.Length);
        return true;
    }

    /// <summary>
    /// Counts consecutive marker characters starting at index going right, or at index-1 going left
    /// when direction is negative, stopping at the text edges.
    /// </summary>
    static int Run(string text,int index,int direction,char marker)
    {
        int count=0;
        for(int i=direction<0?index-1:index;i>=0&&i<text.Length&&text[i]==marker;i+=direction)count++;
        return count;
    }

    static ManuscriptEdit Link(string text,int start,int length)
    {
        if(TryUnwrapLink(text,start,length,out var edit))return edit;
        // An empty selection inserts a template and selects its placeholder label at offset 1 with
        // length 4.
        if(length==0)return new ManuscriptEdit(start,0,"[text](https://)",start+1,4);
        string value=text.Substring(start,length);const string url="https://";
        string changed="["+value+"](https://)";
        // The address begins after '[', the label and '](' so its offset is start plus label
        // length plus 3; the selection is not trimmed here.
        return new ManuscriptEdit(start,length,changed,start+value.Length+3,url.Length);
    }

    /// <summary>Removes an inline link, including the caret sitting in its label,
    /// address, brackets, or parentheses, and retains the visible label.</summary>
    static bool TryUnwrapLink(string text,int start,int length,out ManuscriptEdit edit)
    {
        edit=default;
        int end=start+length;
        // A malformed link cannot usefully span paragraphs; the bounded scan also
        // avoids treating some unrelated later link as the caret's syntax.
        int lower=start;
        while(lower>0&&text[lower-1]!='\n'&&text[lower-1]!='\r')lower--;
        // Brackets are tried from the one nearest the start back to the line start, and the first
        // whose match begins exactly there and contains the range wins; for empty text the loop
        // never runs because its upper bound is -1.
        for(int lead=Math.Min(start,text.Length-1);lead>=lower;lead--)
        {
            if(text[lead]!='[')continue;
            var match=LinkSpan().Match(text,lead);
            // Match can succeed at a later index, which would belong to another link, so such
            // results are skipped.
            if(!match.Success||match.Index!=lead)continue;
            int after=lead+match.Length;
            // A collapsed caret inside any part of a link, inclusive of the first
            // character and excluding the position after the closing parenthesis, removes that link.
            bool contains=length==0
                ? start>=lead&&start<after
                : start>=lead&&end<=after;
            if(!contains)continue;
            // The label replaces the whole link and becomes the selection, so '[a](u)' becomes 'a'
            // selected.
            string label=match.Groups[1].Value;
            edit=new ManuscriptEdit(lead,match.Length,label,lead,label.Length);
            return true;
        }
        return false;
    }

    /// <summary>Maps whole source lines and, unlike selection wrapping, includes
    /// any partially selected line. A collapsed caret uses its containing line.</summary>
    static ManuscriptEdit MapLines(string text,int start,int length,
        Func<IReadOnlyList<string>,bool> removeWhen,Func<string,bool,string> map)
    {
        var lines=Split(text);
        var overlaps=Overlapping(lines,start,length);
        var actualContent=new List<string>();
        foreach(int index in overlaps)
        {
            string content=text.Substring(lines[index].Start,lines[index].ContentLength);
            if(content.Length>0)actualContent.Add(content);
        }
        // Blank lines never vote: removal needs at least one non-empty line with the predicate
        // true for all of them, and when every touched line is blank the mapper runs on them too,
        // so a caret on an empty line gains '> ', '- ' or '# '.
        bool remove=actualContent.Count>0&&removeWhen(actualContent);
        bool removeEmpty=actualContent.Count==0;
        var first=lines[overlaps[0]];var last=lines[overlaps[^1]];
        var block=new StringBuilder();
        foreach(int index in overlaps)
        {
            var line=lines[index];
            string content=text.Substring(line.Start,line.ContentLength);
            // When any line has content, blank lines are copied unchanged so paragraph gaps get no
            // stray markers.
            string transformed=content.Length==0&&!removeEmpty?content:map(content,remove);
            block.Append(transformed);
            // Break characters between lines are copied verbatim, and the last line's break lies
            // outside the replaced span because blockLength stops at its ContentEnd.
            if(index!=overlaps[^1])block.Append(text,line.ContentEnd,line.BreakLength);
        }
        string replacement=block.ToString();
        int blockLength=last.ContentEnd-first.Start;
        if(length>0)return new ManuscriptEdit(first.Start,blockLength,replacement,first.Start,replacement.Length);
        string originalBlock=text.Substring(first.Start,first.ContentLength);string newBlock=replacement;
        int relative=Math.Clamp(start-first.Start,0,originalBlock.Length);
        // A caret keeps its offset in the line, shifted by the length change when one version ends
        // with the other (only a prefix changed): 'hello' to '> hello' moves offset 2 to 4, '## a'
        // to '# a' shifts by -1, and other changes keep the clamped offset.
        int shift=newBlock.EndsWith(originalBlock,StringComparison.Ordinal)
            ? newBlock.Length-originalBlock.Length
            : originalBlock.EndsWith(newBlock,StringComparison.Ordinal)
                ? newBlock.Length-originalBlock.Length
                : 0;
        return new ManuscriptEdit(first.Start,blockLength,replacement,first.Start+Math.Clamp(relative+shift,0,newBlock.Length),0);
    }

    static ManuscriptEdit Scene(string text,int start,int length)
    {
        var lines=Split(text);
        var overlaps=Overlapping(lines,start,length);
        var scenes=overlaps.Where(index=>IsScene(text.Substring(lines[index].Start,lines[index].ContentLength))).ToList();
        bool hasOtherLine=overlaps.Any(index=>
        {
            string content=text.Substring(lines[index].Start,lines[index].ContentLength);
            return content.Length>0&&!IsScene(content);
        });
        // Breaks are removed only when the range touches at least one and no prose; otherwise a
        // new break goes after the range, leaving selected text in place.
        if(scenes.Count>0&&!hasOtherLine)return RemoveScene(text,lines,scenes[0],scenes[^1]);
        return InsertScene(text,start+length);
    }

    static ManuscriptEdit InsertScene(string text,int at)
    {
        // Inserted breaks use CRLF if it occurs anywhere in the text, and padding puts a blank
        // line between the break and neighbouring text: 'ab' at 1 gets two newlines, '* * *', two
        // newlines, and at the text end just one trailing newline is added.
        string nl=Newline(text);string before=text[..at],after=text[at..];
        string pre= before.Length==0?"":before.EndsWith(nl+nl,StringComparison.Ordinal)?"":before.EndsWith(nl,StringComparison.Ordinal)?nl:nl+nl;
        string post= after.Length==0?nl:after.StartsWith(nl+nl,StringComparison.Ordinal)?"":after.StartsWith(nl,StringComparison.Ordinal)?nl:nl+nl;
        string changed=pre+"* * *"+post;
        return new ManuscriptEdit(at,0,changed,at+changed.Length,0);
    }

    static ManuscriptEdit RemoveScene(string text,List<Line> lines,int firstIndex,int lastIndex)
    {
        // Remove only blank separator lines; authored paragraphs remain untouched.
        while(firstIndex>0&&lines[firstIndex-1].ContentLength==0)firstIndex--;
        while(lastIndex<lines.Count-1&&lines[lastIndex+1].ContentLength==0)lastIndex++;
        // The removed span starts at the first line and ends at the next line's start, or at the
        // text end when the last removed line is final.
        int start=lines[firstIndex].Start;
        int end=lastIndex==lines.Count-1?text.Length:lines[lastIndex].Next;
        // Both sides lose their edge line breaks and rejoin with one blank line, or nothing if a
        // side is empty: 'a', blank, '* * *', blank, 'b' becomes 'a', blank, 'b' with the caret at
        // 3, the start of 'b'.
        string before=text[..start].TrimEnd('\r','\n');
        string after=text[end..].TrimStart('\r','\n');
        string nl=Newline(text);
        string replacement=before.Length==0?after:after.Length==0?before:before+nl+nl+after;
        int caret=before.Length==0?0:before.Length+(after.Length==0?0:nl.Length*2);
        // The whole text is replaced because the trimming can reach breaks outside the removed
        // lines.
        return new ManuscriptEdit(0,text.Length,replacement,Math.Clamp(caret,0,replacement.Length),0);
    }

    static List<int> Overlapping(List<Line> lines,int start,int length)
    {
        if(length==0)return [IndexAt(lines,start)];
        int end=start+length;var result=new List<int>();
        // A line overlaps when its span including its break meets the range, so a selection ending
        // exactly at a line's start excludes that line, while one starting on a line's break
        // includes it.
        for(int i=0;i<lines.Count;i++)if(lines[i].Next>start&&lines[i].Start<end)result.Add(i);
        // With no overlapping line, fall back to the line at the selection start.
        return result.Count==0?[IndexAt(lines,start)]:result;
    }

    static int IndexAt(List<Line> lines,int index)
    {
        // Returns the first line whose span including its break passes the index; an index at the
        // text end belongs to the last line, e.g. index 2 in 'a' plus LF is the empty line after
        // the break.
        for(int i=0;i<lines.Count;i++)if(index<lines[i].Next||i==lines.Count-1)return i;
        return lines.Count-1;
    }

    /// <summary>
    /// Start and ContentLength exclude the break; BreakLength is 0 for the final line, 1 for LF or
    /// lone CR, and 2 for CRLF.
    /// </summary>
    readonly record struct Line(int Start,int ContentLength,int BreakLength)
    {
        public int ContentEnd=>Start+ContentLength;public int Next=>ContentEnd+BreakLength;
    }

    static List<Line> Split(string text)
    {
        var lines=new List<Line>();
        // Empty text still yields one empty line, so Overlapping always has a line to return.
        if(text.Length==0){lines.Add(new Line(0,0,0));return lines;}
        int position=0;
        while(position<text.Length)
        {
            int start=position;
            while(position<text.Length&&text[position]is not('\n'or'\r'))position++;
            int content=position-start,breakLength=0;
            if(position<text.Length&&text[position]=='\r'){breakLength++;position++;}
            if(position<text.Length&&text[position]=='\n'){breakLength++;position++;}
            lines.Add(new Line(start,content,breakLength));
        }
        // Text ending in a break gets an empty line at its end, so a caret after the final newline
        // has its own line.
        if(lines[^1].BreakLength>0)lines.Add(new Line(text.Length,0,0));
        return lines;
    }

    static string Newline(string text)=>text.Contains("\r\n",StringComparison.Ordinal)?"\r\n":"\n";

    static int HeadingLevel(string content)
    {
        // Level is the count of leading hashes, 1 to 6, and only counts when a space or tab
        // follows, so '#tag' is level 0.
        var match=HeadingPattern().Match(content);return match.Success?match.Groups[1].Value.Length:0;
    }

    static string Heading(string content,int level,bool remove)
    {
        var match=HeadingPattern().Match(content);
        // Existing hashes are stripped before adding, so changing level replaces them, and the
        // requested level is clamped to 1 through 6.
        string value=match.Success?match.Groups[2].Value:content;
        return remove?value:new string('#',Math.Clamp(level,1,6))+" "+value;
    }

    /// <summary>
    /// Any line starting with '&gt;' counts, with or without a following space.
    /// </summary>
    static bool IsQuote(string content)=>content.StartsWith('>');

    static string Unquote(string content)=>UnquotePattern().Replace(content,"");

    static bool IsList(string content)=>ListPattern().IsMatch(content);

    /// <summary>
    /// Only the first dash or asterisk marker and its spacing are removed, and indentation from
    /// group 1 is kept.
    /// </summary>
    static string Unlist(string content)=>ListPattern().Replace(content,"$1",1);

    // A scene break is a line that, after trimming, consists of three or more
    // asterisks or hashes (optionally separated by whitespace) or three or more
    // hyphens; any other line is ordinary prose.
    public static bool IsSceneBreak(string line)
        => line is not null && ScenePattern().IsMatch(line.Trim());

    static bool IsScene(string content)=>IsSceneBreak(content);

    static (int Start,int Length) Trim(string text,int start,int length)
    {
        int end=start+length;
        while(start<end&&char.IsWhiteSpace(text[start]))start++;
        while(end>start&&char.IsWhiteSpace(text[end-1]))end--;
        return (start,end-start);
    }

    static (int Start,int Length) ExpandSurrogates(string text,int start,int length)
    {
        // Splitting a surrogate pair would produce an invalid string,
        // so expand the range to cover the whole character.
        if(start>0&&start<text.Length&&char.IsLowSurrogate(text[start]))
        {
            start--;length++;
        }
        int end=start+length;
        // A range ending just after a high surrogate extends over the low one, so a caret on the
        // second half of an emoji becomes a selection of the whole emoji.
        if(end>0&&end<text.Length&&char.IsHighSurrogate(text[end-1])&&char.IsLowSurrogate(text[end]))length++;
        return (start,length);
    }

    /// <summary>
    /// Group 1 is the label, which cannot contain square brackets, and group 2 the address, which
    /// stops at the first ')' and cannot cross a line break.
    /// </summary>
    [GeneratedRegex(@"\[([^\[\]]*)\]\(([^)\r\n]*)\)")]
    private static partial Regex LinkSpan();

    /// <summary>
    /// Group 1 holds the hashes and group 2 the text after the separating spaces or tabs.
    /// </summary>
    [GeneratedRegex(@"^(#{1,6})[ \t]+(.*)$")]
    private static partial Regex HeadingPattern();

    [GeneratedRegex(@"^>[ \t]?")]
    private static partial Regex UnquotePattern();

    /// <summary>
    /// A list item needs a space or tab after its dash or asterisk.
    /// </summary>
    [GeneratedRegex(@"^(\s*)[-*][ \t]+")]
    private static partial Regex ListPattern();

    [GeneratedRegex(@"^(?:\*(?:\s*\*){2,}|-(?:-){2,}|#(?:\s*#){2,})$")]
    private static partial Regex ScenePattern();
}
