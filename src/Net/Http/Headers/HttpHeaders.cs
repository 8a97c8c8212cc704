/*
 * Stores HTTP header names and values as an ordered list of pairs with case-insensitive lookup,
 * and models a few typed header values. The base class keeps duplicates and insertion order.
 * Enumeration groups the values by name, while All flattens them back to pairs. Request headers
 * put Authorization and User-Agent ahead of the stored pairs, and response headers read Location
 * from the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace System.Net.Http.Headers
{
    public class HttpHeaders : IEnumerable<KeyValuePair<string, IEnumerable<string>>>
    {
        /// <summary>
        /// One entry per added value, in insertion order; the same name may appear many times and
        /// with different casing.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();

        public void Add(string name, string value)
        {
            values.Add(new KeyValuePair<string, string>(name, value));
        }

        /// <summary>
        /// Adds each item as its own entry under the same name, in order; an empty list adds
        /// nothing.
        /// </summary>
        public void Add(string name, IEnumerable<string> list)
        {
            foreach (string item in list)
            {
                this.Add(name, item);
            }
        }

        /// <summary>
        /// Stores the value as given, so the result is always true.
        /// </summary>
        public bool TryAddWithoutValidation(string name, string value)
        {
            this.Add(name, value);
            return true;
        }

        public bool Remove(string name)
        {
            // Drops every entry whose name matches ignoring case, and reports whether at least one
            // was removed.
            return values.RemoveAll(v => v.Key.Equals(name, StringComparison.OrdinalIgnoreCase)) > 0;
        }

        public bool Contains(string name)
        {
            return values.Any(v => v.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        public bool TryGetValues(string name, out IEnumerable<string> found)
        {
            // ToList snapshots the matches, so later changes to the headers don't alter what the
            // caller got; no match yields an empty list and false.
            found = values.Where(v => v.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Select(v => v.Value).ToList();
            return found.Any();
        }

        public IEnumerable<string> GetValues(string name)
        {
            // Throws InvalidOperationException instead of returning an empty sequence when the
            // name is absent.
            if (!TryGetValues(name, out IEnumerable<string> res))
                throw new InvalidOperationException("No " + name + " header.");
            return res;
        }

        internal virtual IEnumerable<(string Name, string Value)> All()
        {
            return values.Select(v => (v.Key, v.Value));
        }

        public IEnumerator<KeyValuePair<string, IEnumerable<string>>> GetEnumerator()
        {
            // Groups case-insensitively, so "Accept" and "accept" entries come out as one key,
            // spelled like the first entry seen, with values in insertion order.
            return values.GroupBy(v => v.Key, StringComparer.OrdinalIgnoreCase).Select(g => new KeyValuePair<string, IEnumerable<string>>(g.Key, g.Select(v => v.Value))).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class HttpRequestHeaders : HttpHeaders
    {
        public AuthenticationHeaderValue Authorization { get; set; }
        public ProductList UserAgent { get; } = new ProductList();

        /// <summary>
        /// Emits the typed Authorization and User-Agent values before the stored pairs, and leaves
        /// each out when it is unset or empty.
        /// </summary>
        internal override IEnumerable<(string Name, string Value)> All()
        {
            if (Authorization != null)
                yield return ("Authorization", Authorization.ToString());
            if (UserAgent.Count > 0)
                yield return ("User-Agent", string.Join(" ", UserAgent.ToArray()));

            foreach (var pair in base.All())
            {
                yield return pair;
            }
        }
    }

    public sealed class ProductList : List<string>
    {
        public void ParseAdd(string value)
        {
            this.Add(value);
        }

        public bool TryParseAdd(string value)
        {
            this.Add(value);
            return true;
        }
    }

    public sealed class HttpResponseHeaders : HttpHeaders
    {
        public Uri Location
        {
            get
            {
                // Only the first Location value is used; a relative or absolute URI is accepted,
                // and a missing or unparseable value gives null.
                if (TryGetValues("Location", out var vals))
                {
                    if (Uri.TryCreate(vals.First(), UriKind.RelativeOrAbsolute, out var uri))
                    {
                        return uri;
                    }
                }
                return null;
            }
        }
    }

    public sealed class HttpContentHeaders : HttpHeaders
    {
        public MediaTypeHeaderValue ContentType { get; set; }
        /// <summary>
        /// Held as typed properties outside the base list, so they appear neither in All nor in
        /// enumeration.
        /// </summary>
        public long? ContentLength { get; set; }
    }

    public sealed class NameValueHeaderValue
    {
        public NameValueHeaderValue(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public string Value { get; set; }

        public override string ToString()
        {
            return Value != null ? $"{Name}={Value}" : Name;
        }
    }

    public sealed class MediaTypeHeaderValue
    {
        public MediaTypeHeaderValue(string mediaType)
        {
            MediaType = mediaType;
            Parameters = new List<NameValueHeaderValue>();
        }

        public string MediaType { get; set; }

        public string CharSet
        {
            get => Parameters.FirstOrDefault(p => p.Name.Equals("charset", StringComparison.OrdinalIgnoreCase))?.Value;
            // Removes every existing charset parameter before adding, so at most one remains and
            // it moves to the end of Parameters; null only removes.
            set
            {
                Parameters.RemoveAll(p => p.Name.Equals("charset", StringComparison.OrdinalIgnoreCase));
                if (value != null)
                    Parameters.Add(new NameValueHeaderValue("charset", value));
            }
        }

        public List<NameValueHeaderValue> Parameters { get; }

        public static MediaTypeHeaderValue Parse(string value)
        {
            // Example: "Text/HTML; charset=utf-8; bad" gives media type "text/html" and one
            // parameter charset=utf-8; "bad" has no '=' and is dropped.
            var parts = value.Split(';');
            var res = new MediaTypeHeaderValue(parts[0].Trim().ToLowerInvariant());
            foreach (var p in parts.Skip(1))
            {
                var index = p.IndexOf('=');
                // Skips pieces with no '=' or a blank name; the value is everything after the
                // first '=', trimmed, so it may itself contain '='.
                if (index > 0 && p.Substring(0, index).Trim().Length > 0)
                {
                    res.Parameters.Add(new NameValueHeaderValue(p.Substring(0, index).Trim(), p.Substring(index + 1).Trim()));
                }
            }
            return res;
        }

        public override string ToString()
        {
            return MediaType + string.Concat(Parameters.Select(p => "; " + p));
        }
    }

    public sealed class AuthenticationHeaderValue
    {
        public AuthenticationHeaderValue(string scheme, string parameter)
        {
            Scheme = scheme;
            Parameter = parameter;
        }

        public AuthenticationHeaderValue(string scheme) : this(scheme, null)
        {
        }

        public string Scheme { get; }
        public string Parameter { get; }

        public override string ToString()
        {
            // Scheme and Parameter are separated by one space, e.g. "Bearer abc"; a null Parameter
            // leaves only the scheme.
            return Parameter != null ? $"{Scheme} {Parameter}" : Scheme;
        }
    }
}
