/*
 * Returns SVG bytes unchanged, returns a rewritten copy with external references blanked, or
 * returns null when parsing fails or a limit is hit. Analyze parses the bytes twice.
 * ExtractDocumentCss first collects style-element rules whose declarations reference local ids
 * through url(#...). A second walk gathers the ids each element references and records them as
 * dependencies of every enclosing element that has an id. HasReferenceCycle then rejects any id
 * that can reach itself. When external references are found, Check rewrites the text with regexes
 * and re-analyzes it, and it returns null unless the rewritten copy has no external references
 * left.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace DesignPreviewer.Core.Imaging;

/// <summary>
/// Guards non-interactive SVG rendering against externally referenced images
/// and unbounded stylesheet/reference amplification.
/// </summary>
public static class SvgSafety
{
    /// <summary>
    /// Reader depth beyond this rejects the document; the root element has depth zero.
    /// </summary>
    private const int MaxElementDepth = 256;
    /// <summary>
    /// Counted across every style element of one document, because all rules go into one shared
    /// list.
    /// </summary>
    private const int MaxCssSelectorsPerStylesheet = 2000;
    /// <summary>
    /// Compared with the number of distinct ids that are dependency keys.
    /// </summary>
    private const int MaxIdReferences = 100_000;
    /// <summary>
    /// Each element adds the full rule count, so 1000 rules over 20,001 elements gives 20,001,000
    /// and rejects.
    /// </summary>
    private const long MaxSelectorMatches = 20_000_000L;
    /// <summary>
    /// Passed to MaxCharactersFromEntities, so larger entity expansion throws while reading.
    /// </summary>
    private const long MaxDtdEntityCharacters = 1_000_000L;

    /// <summary>
    /// Requires at least one target character, so the url() written back by Check does not match
    /// again; the lookbehind skips names that merely end in url.
    /// </summary>
    private static readonly Regex ExternalFunctionIriRegex = new(
        @"(?<![_\p{L}\p{N}-])url\(\s*([""']?)(?!\#)(?<target>[^)""']+)\1\s*\)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex ExternalStyleImportRegex = new(
        @"(?<![_\p{L}\p{N}-])@import\s+(?:url\(\s*(?<quote>[""']?)(?<target>[^)""']*)\k<quote>\s*\)|(?<quote>[""'])(?<target>[^""']+)\k<quote>)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The lookbehind keeps href or a prefixed form such as xlink:href outside the match, so only
    /// the quoted value is emptied; values starting with # or data: are left.
    /// </summary>
    private static readonly Regex ExternalHrefAttributeRegex = new(
        @"(?<=\s(?:[A-Za-z_][\w.-]*:)?href\s*=\s*)(?<quote>[""'])(?!\s*(?:\#|data:))(?<target>(?:(?!\k<quote>).)+)\k<quote>",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);

    /// <summary>
    /// Strips nested style elements from ReadInnerXml output.
    /// </summary>
    private static readonly Regex StyleElementRegex = new(
        @"<(?:[A-Za-z_][\w.-]*:)?style\b[^>]*>(?<css>.*?)</(?:[A-Za-z_][\w.-]*:)?style\s*>",
        RegexOptions.Singleline | RegexOptions.CultureInvariant);

    /// <summary>
    /// Group 1 is the selector list and group 2 the declarations of one brace block without inner
    /// braces.
    /// </summary>
    private static readonly Regex CssBlockRegex = new(
        @"([^{}]+)\{([^{}]*)\}",
        RegexOptions.CultureInvariant);

    private static readonly Regex CssSelectorElementFastRegex = new(
        @"^[A-Za-z_][\w-]*",
        RegexOptions.CultureInvariant);

    private static readonly Regex CssSelectorIdFastRegex = new(
        @"(?:^|[\s>+~])(?:[A-Za-z_][\w.-]*)?#([A-Za-z_][\w.-]*)",
        RegexOptions.CultureInvariant);

    private static readonly Regex CssSelectorClassFastRegex = new(
        @"\.([A-Za-z_][\w.-]*)",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Any non-null result has passed Analyze.
    /// </summary>
    public static byte[]? Check(byte[] svg)
    {
        try
        {
            // False means a limit was exceeded or a reference cycle exists.
            if (!Analyze(svg, out var hasExternalReferences)) return null;
            // The caller's array itself is returned, not a copy.
            if (!hasExternalReferences) return svg;
            var text = Decode(svg);
            // Imports are replaced before plain url() targets, so an @import url(...) collapses as
            // a whole.
            text = ExternalStyleImportRegex.Replace(text, "@import \"\"");
            text = ExternalFunctionIriRegex.Replace(text, "url()");
            text = ExternalHrefAttributeRegex.Replace(text, "${quote}${quote}");
            // Backslashes before quotes are stripped, then the text is encoded as UTF-8 without a
            // byte order mark.
            var sanitized = new UTF8Encoding(false).GetBytes(UnescapeQuotes(text));
            // The rewrite is checked by a second full analysis and kept only if no external
            // reference remains.
            return Analyze(sanitized, out var sanitizedHasReferences) && !sanitizedHasReferences ? sanitized : null;
        }
        catch
        {
            // XmlException from malformed input or entity limits and InvalidDataException from the
            // selector limit both end here.
            return null;
        }
    }

    private static bool Analyze(byte[] svg, out bool hasExternalReferences)
    {
        hasExternalReferences = false;
        // The DTD is parsed but no resolver is set, so external entities are not fetched; comments
        // and processing instructions are skipped.
        var readerSettings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Parse,
            XmlResolver = null,
            MaxCharactersFromEntities = MaxDtdEntityCharacters,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true
        };
        // Maps each element id to the ids referenced anywhere inside that element, the element
        // itself included.
        var dependencies = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        // Holds the id-bearing ancestors of the current element, plus the element itself once
        // pushed.
        var ancestors = new Stack<(int Depth, string Id)>();

        // Rules must be known before any element is matched, since a style element may follow the
        // elements it styles.
        var css = ExtractDocumentCss(svg, readerSettings);
        if (css.HasExternalReference)
        {
            hasExternalReferences = true;
        }

        long selectorMatchWork = 0;
        using var source = new MemoryStream(svg, writable: false);
        using var reader = XmlReader.Create(source, readerSettings);
        while (reader.Read())
        {
            if (reader.NodeType != XmlNodeType.Element) continue;

            var depth = reader.Depth;
            if (depth > MaxElementDepth) return false;
            // Pops siblings and deeper entries: an id on an element at depth 3 is removed when the
            // next depth-3 element arrives.
            while (ancestors.Count > 0 && ancestors.Peek().Depth >= depth)
                ancestors.Pop();

            string? id = null;
            string? classes = reader.GetAttribute("class");
            var referencedIds = new List<string>();
            if (reader.MoveToFirstAttribute())
            {
                do
                {
                    // LocalName makes xlink:href count as href.
                    var name = reader.LocalName;
                    var value = reader.Value;
                    if (name == "id")
                    {
                        id = value.Trim();
                    }
                    else if (name == "href")
                    {
                        AddFragmentIdReference(value, referencedIds);
                    }
                    else if (name == "style")
                    {
                        AddCssUrlIdReferences(value, referencedIds);
                    }
                    else
                    {
                        AddCssUrlIdReferences(value, referencedIds);
                    }

                    if (name == "href" && IsExternalHref(value))
                    {
                        hasExternalReferences = true;
                    }

                    if (ExternalFunctionIriRegex.IsMatch(value))
                    {
                        hasExternalReferences = true;
                    }
                }
                while (reader.MoveToNextAttribute());
                // Moves back to the element so LocalName refers to it rather than the last
                // attribute.
                reader.MoveToElement();
            }

            // Every url(#...) found in any style element is charged to each style element.
            if (reader.LocalName == "style")
            {
                referencedIds.AddRange(css.Ids);
            }

            // Work is counted per element before matching, whether or not any rule matches.
            selectorMatchWork += css.Rules.Count;
            if (selectorMatchWork > MaxSelectorMatches) return false;
            foreach (var rule in css.Rules)
            {
                if (!rule.Matches(reader.LocalName, id, classes)) continue;
                referencedIds.AddRange(rule.Ids);
            }

            // Duplicate ids share one key; pushing before the loop below makes an element depend
            // on its own references, so url(#a) on id a forms a cycle.
            if (id is { Length: > 0 })
            {
                if (!dependencies.ContainsKey(id))
                    dependencies[id] = new HashSet<string>(StringComparer.Ordinal);
                ancestors.Push((depth, id));
            }

            foreach (var referenced in referencedIds)
            {
                foreach (var ancestor in ancestors)
                {
                    // If styling references this element then the ancestor
                    // depends on whatever it references
                    dependencies[ancestor.Id].Add(referenced);
                }
            }
            // Grows only when a new id appears.
            if (dependencies.Count > MaxIdReferences) return false;
        }

        return !HasReferenceCycle(dependencies);
    }
    /// <summary>
    /// ReadInnerXml advances past the style element, so the loop only calls Read for other nodes.
    /// </summary>
    private static CssDocument ExtractDocumentCss(byte[] svg, XmlReaderSettings settings)
    {
        var rules = new List<CssRule>();
        var internalIds = new List<string>();
        var hasExternalReference = false;
        using var source = new MemoryStream(svg, writable: false);
        using var reader = XmlReader.Create(source, settings);
        while (!reader.EOF)
        {
            if (!(reader.NodeType == XmlNodeType.Element && reader.LocalName == "style" && !reader.IsEmptyElement))
            {
                reader.Read();
                continue;
            }

            var css = StyleElementRegex.Replace(reader.ReadInnerXml(), "");
            if (ExternalFunctionIriRegex.IsMatch(css) || ExternalStyleImportRegex.IsMatch(css)) hasExternalReference = true;
            AddCssUrlIdReferences(css, internalIds);
            foreach (Match blockMatch in CssBlockRegex.Matches(css))
            {
                var blockIds = new List<string>();
                AddCssUrlIdReferences(blockMatch.Groups[2].Value, blockIds);
                // Blocks with no local url(#...) reference cannot add dependencies and produce no
                // rule.
                if (blockIds.Count == 0) continue;
                foreach (var selector in blockMatch.Groups[1].Value.Split(','))
                {
                    // Keeps the last compound selector: "g > rect.a#b" gives "rect.a#b", read
                    // below as element rect, id b, class a. An empty selector becomes "*", which
                    // matches every element.
                    var subject = selector.Trim().Split(new[] { ' ', '>', '+', '~', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "*";
                    if (subject.Length == 0 || subject[0] == '@') continue;
                    var elementMatch = CssSelectorElementFastRegex.Match(subject);
                    var idMatch = CssSelectorIdFastRegex.Match(subject);
                    rules.Add(new CssRule
                    {
                        ElementName = elementMatch.Success ? elementMatch.Value : null,
                        Id = idMatch.Success ? idMatch.Groups[1].Value : null,
                        Classes = CssSelectorClassFastRegex.Matches(subject).Select(match => match.Groups[1].Value).ToArray(),
                        Ids = blockIds
                    });
                    // Throws rather than returning, so Check yields null.
                    if (rules.Count > MaxCssSelectorsPerStylesheet) throw new InvalidDataException($"CSS exceeds {MaxCssSelectorsPerStylesheet} usable selectors.");
                }
            }
        }
        return new CssDocument(rules, internalIds, hasExternalReference);
    }

    private sealed record CssDocument(List<CssRule> Rules, List<string> Ids, bool HasExternalReference);

    /// <summary>
    /// One selector subject; each null or empty part acts as a wildcard.
    /// </summary>
    private sealed class CssRule
    {
        public required string? ElementName { get; init; }
        public required string? Id { get; init; }
        public required string[] Classes { get; init; }
        public required List<string> Ids { get; init; }

        /// <summary>
        /// Comparisons are ordinal and case-sensitive, and every required class must appear among
        /// the candidate's whitespace-separated classes.
        /// </summary>
        public bool Matches(string localName, string? candidateId, string? candidateClasses)
        {
            if (ElementName is not null && !string.Equals(ElementName, localName, StringComparison.Ordinal)) return false;
            if (Id is not null && !string.Equals(Id, candidateId, StringComparison.Ordinal)) return false;
            if (Classes.Length == 0) return true;
            if (candidateClasses is null) return false;
            var classes = candidateClasses.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            foreach (var requiredClass in Classes)
            {
                if (Array.IndexOf(classes, requiredClass) < 0) return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Blank values are not external.
    /// </summary>
    private static bool IsExternalHref(string value)
    {
        var trimmed = value.Trim();
        return trimmed.Length > 0
            && !trimmed.StartsWith('#')
            && !trimmed.StartsWith("data:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A bare "#" adds nothing.
    /// </summary>
    private static void AddFragmentIdReference(string value, List<string> output)
    {
        var trimmed = value.Trim();
        if (trimmed.StartsWith('#') && trimmed.Length > 1)
        {
            output.Add(trimmed[1..]);
        }
    }

    /// <summary>
    /// Reads up to the first ')' after each url( and trims whitespace and quotes, so "url( '#g1' )"
    /// adds g1; an unterminated url( ends the scan.
    /// </summary>
    private static void AddCssUrlIdReferences(string value, List<string> output)
    {
        var start = 0;
        while ((start = value.IndexOf("url(", start, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            var end = value.IndexOf(')', start);
            if (end < 0) break;
            var url = value[(start + 4)..end].Trim().Trim('"', '\'').Trim();
            if (url.StartsWith('#') && url.Length > 1) output.Add(url[1..]);
            start = end;
        }
    }

    /// <summary>
    /// Iterative depth-first search: state 1 marks a node on the current path and 2 a finished one,
    /// and reaching a state-1 node means a cycle.
    /// </summary>
    private static bool HasReferenceCycle(Dictionary<string, HashSet<string>> graph)
    {
        var state = new Dictionary<string, byte>(StringComparer.Ordinal);
        foreach (var root in graph.Keys)
        {
            if (state.ContainsKey(root)) continue;
            var stack = new Stack<(string Node, IEnumerator<string> Enumerator)>();
            state[root] = 1;
            stack.Push((root, graph[root].GetEnumerator()));

            while (stack.Count > 0)
            {
                var frame = stack.Peek();
                var node = frame.Node;
                var enumerator = frame.Enumerator;
                if (!enumerator.MoveNext())
                {
                    state[node] = 2;
                    stack.Pop();
                    continue;
                }

                var next = enumerator.Current;
                // Ids that no element declares have no entry and are skipped.
                if (!graph.TryGetValue(next, out var children)) continue;

                state.TryGetValue(next, out var nextState);
                if (nextState == 1) return true;
                if (nextState == 2) continue;

                state[next] = 1;
                stack.Push((next, children.GetEnumerator()));
            }
        }
        return false;
    }

    /// <summary>
    /// Defaults to UTF-8 but follows a byte order mark if present.
    /// </summary>
    private static string Decode(byte[] bytes)
    {
        using var reader = new StreamReader(new MemoryStream(bytes), Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    private static string UnescapeQuotes(string value)
    {
        // Deletes any run of backslashes directly before a quote, turning \" into ".
        return Regex.Replace(value, @"\\*(""|')", "$1", RegexOptions.CultureInvariant);
    }
}
