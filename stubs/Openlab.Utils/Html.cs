/*
 * Stand-in for Openlab.Utils.Html, part of an outside library that no registry serves: an HTML
 * document and its elements, with only the members that the project calls. The parsing is
 * HtmlAgilityPack's.
 */
using System.Collections.Generic;
using HtmlAgilityPack;

namespace Openlab.Utils.Html
{
    public class HtmlDocument
    {
        private readonly HtmlAgilityPack.HtmlDocument _document;

        static HtmlDocument()
        {
            // An option holds its text, as browsers read it.
            HtmlNode.ElementsFlags.Remove("option");
        }

        private HtmlDocument(HtmlAgilityPack.HtmlDocument document)
        {
            _document = document;
        }

        public static HtmlDocument Create(string html)
        {
            HtmlAgilityPack.HtmlDocument document = new HtmlAgilityPack.HtmlDocument();
            document.LoadHtml(html);
            return new HtmlDocument(document);
        }

        /// <summary>
        /// Null when no element has that id.
        /// </summary>
        public HtmlElement GetElementById(string id)
        {
            HtmlNode node = _document.GetElementbyId(id);
            return node == null ? null : new HtmlElement(node);
        }

        public List<HtmlElement> GetElementsByTagName(string tagName)
        {
            return HtmlElement.GetElementsByTagName(_document.DocumentNode, tagName);
        }
    }

    public class HtmlElement
    {
        private readonly HtmlNode _node;

        internal HtmlElement(HtmlNode node)
        {
            _node = node;
        }

        /// <summary>
        /// The element's inner text, entities decoded.
        /// </summary>
        public string Text
        {
            get { return HtmlEntity.DeEntitize(_node.InnerText); }
        }

        public string GetAttributeString(string name, string defaultValue)
        {
            return _node.GetAttributeValue(name, defaultValue);
        }

        public List<HtmlElement> GetElementsByTagName(string tagName)
        {
            return GetElementsByTagName(_node, tagName);
        }

        internal static List<HtmlElement> GetElementsByTagName(HtmlNode node, string tagName)
        {
            List<HtmlElement> list = new List<HtmlElement>();
            foreach (HtmlNode child in node.Descendants(tagName.ToLowerInvariant()))
            {
                list.Add(new HtmlElement(child));
            }
            return list;
        }
    }
}
