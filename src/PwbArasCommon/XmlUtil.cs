/*
 * Reads values out of request XML. GetChildXmlElements is the core: it follows a path of tag names
 * one level at a time, keeping only direct children, and can filter the final level by an
 * attribute value. The other lookup overloads wrap it to return elements, their inner texts, or
 * just the first one, with null when nothing matches. GetNodeValue joins v children with newlines,
 * GetDialogNodeValues turns a children into a name-to-value dictionary, and an optional debug
 * writer receives notices about duplicate names.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Xml;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using Aras.IOM;
using PwbArasCommon;
using System.Xml.XPath;

namespace PwbArasCommon
{
   internal class XmlUtil
   {
      /// <summary>
      /// Optional; while it is null, WriteLine discards its text.
      /// </summary>
      private TempFileWriter _DebugWriter;

      /// <summary>
      /// Both overloads only store the writer; the ref form does not change the caller's variable.
      /// </summary>
      public void SetDebugWriter(ref TempFileWriter DebugWriter)
      {
         _DebugWriter = DebugWriter;
      }

      public void SetDebugWriter(TempFileWriter DebugWriter)
      {
         _DebugWriter = DebugWriter;
      }

      public string GetNodeValue(XmlNode node)
      {
         string retVal = null;
         // A null node gives a null value.
         if (node == null)
         {
            return retVal;
         }

         // SelectNodes with v finds only direct v children. Without them, the node's own inner
         // text is returned; with them, their texts are joined by Environment.NewLine, so
         // <a><v>x</v><v>y</v></a> gives x, a newline, then y.
         XmlNodeList vNodes = node.SelectNodes("v");
         if (vNodes == null || vNodes.Count == 0)
         {
            retVal = getNodeInnerValue(node);
         }
         else
         {
            foreach (XmlNode vNode in vNodes)
            {
               // The separator is added only once retVal holds a value, so the result never starts
               // with a newline; the first concatenation works on null because C# string
               // concatenation treats null as empty.
               if (retVal != null)
               {
                  retVal += Environment.NewLine;
               }
               retVal += getNodeInnerValue(vNode);
            }
         }
         return retVal;
      }

      protected string getNodeInnerValue(XmlNode node)
      {
         return node.InnerText;
      }

      public string GetFirstXmlNodeValue(string XmlString, string NodeName)
      {
         List<string> NodeNames = new List<string>() { NodeName };
         return GetFirstXmlNodeValue(XmlString, NodeNames);
      }

      /// <summary>
      /// Returns null when nothing matches instead of throwing.
      /// </summary>
      public string GetFirstXmlNodeValue(string XmlString, List<string> NodeNames)
      {
         List<string> Results = GetXmlNodeValues(XmlString, NodeNames);
         if (Results.Count == 0)
         {
            return null;
         }
         return Results[0];
      }


      public List<string> GetXmlNodeValues(string XmlString, string NodeName)
      {
         List<string> NodeNames = new List<string>() { NodeName };
         return GetXmlNodeValues(XmlString, NodeNames);
      }

      public List<string> GetXmlNodeValues(string XmlString, List<string> NodeNames)
      {
         // The string is parsed into a new document on every call, and the path starts below the
         // document element. For <r><a>1</a></r>, the name a yields 1, while the name r yields
         // nothing.
         XmlDocument XmlRequestDoc = new XmlDocument();
         XmlRequestDoc.XmlResolver = null;
         XmlRequestDoc.InnerXml = XmlString;
         XmlElement XmlElementObj = XmlRequestDoc.DocumentElement;
         return GetXmlNodeValues(XmlElementObj, NodeNames);
      }


      public string GetFirstXmlNodeValue(XmlElement ParentXmlElement, string NodeName)
      {
         List<string> NodeNames = new List<string>() { NodeName };
         return GetFirstXmlNodeValue(ParentXmlElement, NodeNames);
      }


      /// <summary>
      /// The attribute filter applies to the last element of the path only.
      /// </summary>
      public string GetFirstXmlNodeValue(XmlElement ParentXmlElement, List<string> NodeNames, string AttrName, string ExpectedAttrValue)
      {
         List<string> Result = GetXmlNodeValues(ParentXmlElement, NodeNames, AttrName, ExpectedAttrValue);
         if (Result.Count == 0)
         {
            return null;
         }
         return Result[0];
      }


      public string GetFirstXmlNodeValue(XmlElement ParentXmlElement, List<string> NodeNames)
      {
         List<string> Result = GetXmlNodeValues(ParentXmlElement, NodeNames);
         if (Result.Count == 0)
         {
            return null;
         }
         return Result[0];
      }


      public List<string> GetXmlNodeValues(XmlElement ParentXmlElement, string NodeName)
      {
         List<string> NodeNames = new List<string>() { NodeName };
         return GetXmlNodeValues(ParentXmlElement, NodeNames);
      }


      public List<string> GetXmlNodeValues(XmlElement ParentXmlElement, List<string> NodeNames, string AttrName, string ExpectedAttrValue)
      {
         List<XmlElement> SearchResult = GetChildXmlElements(ParentXmlElement, NodeNames, AttrName, ExpectedAttrValue);
         List<string> ResultValues = new List<string>();
         foreach (XmlElement resultElement in SearchResult)
         {
            ResultValues.Add(resultElement.InnerText);
         }
         return ResultValues;
      }


      public List<string> GetXmlNodeValues(XmlElement ParentXmlElement, List<string> NodeNames)
      {
         List<XmlElement> SearchResult = GetChildXmlElements(ParentXmlElement, NodeNames);
         List<string> ResultValues = new List<string>();
         foreach (XmlElement resultElement in SearchResult)
         {
            ResultValues.Add(resultElement.InnerText);
         }
         return ResultValues;
      }


      public XmlElement GetFirstChildXmlElement(XmlElement ParentXmlElement, string NodeName)
      {
         List<string> NodeNamePath = new List<string>() { NodeName };
         return GetFirstChildXmlElement(ParentXmlElement, NodeNamePath);
      }


      public XmlElement GetFirstChildXmlElement(XmlElement ParentXmlElement, string NodeName, string AttrName, string ExpectedAttrValue)
      {
         List<string> NodeNamePath = new List<string>() { NodeName };
         return GetFirstChildXmlElement(ParentXmlElement, NodeNamePath, AttrName, ExpectedAttrValue);
      }


      public XmlElement GetFirstChildXmlElement(XmlElement ParentXmlElement, List<string> NodeNamePath, string AttrName, string ExpectedAttrValue)
      {
         List<XmlElement> Result = GetChildXmlElements(ParentXmlElement, NodeNamePath, AttrName, ExpectedAttrValue);
         if (Result.Count == 0)
         {
            return null;
         }

         return Result[0];
      }


      public XmlElement GetFirstChildXmlElement(XmlElement ParentXmlElement, List<string> NodeNamePath)
      {
         List<XmlElement> Result = GetChildXmlElements(ParentXmlElement, NodeNamePath);
         if (Result.Count == 0)
         {
            return null;
         }

         return Result[0];
      }

      public List<XmlElement> GetChildXmlElements(XmlElement ParentXmlElement, string NodeName)
      {
         List<string> NodeNamePath = new List<string>() { NodeName };
         return GetChildXmlElements(ParentXmlElement, NodeNamePath, "", "");
      }

      /// <summary>
      /// Path to element must be unambiguous
      /// </summary>
      /// <param name="ParentXmlElement"></param>
      /// <param name="NodeNamePath"></param>
      public List<XmlElement> GetChildXmlElements(XmlElement ParentXmlElement, List<string> NodeNamePath)
      {
         return GetChildXmlElements(ParentXmlElement, NodeNamePath, "", "");
      }

      public List<XmlElement> GetChildXmlElements(XmlElement ParentXmlElement, string NodeName, string AttrName, string ExpectedAttrValue)
      {
         List<string> NodeNamePath = new List<string>() { NodeName };
         return GetChildXmlElements(ParentXmlElement, NodeNamePath, AttrName, ExpectedAttrValue);
      }

      /// <summary>
      /// Worked example: called on f with path o, r, a and name equal to ExpectedObjectClass, it
      /// returns the a in &lt;f&gt;&lt;o&gt;&lt;r&gt;&lt;a
      /// name="ExpectedObjectClass"&gt;X&lt;/a&gt;&lt;/r&gt;&lt;/o&gt;&lt;/f&gt;, but not an a
      /// placed directly under o. Every matching branch contributes in document order, so a path
      /// with several matches returns all of them.
      /// </summary>
      public List<XmlElement> GetChildXmlElements(XmlElement ParentXmlElement, List<string> NodeNamePath, string AttrName, string ExpectedAttrValue)
      {

         // An empty path is rejected with ApplicationException.
         if (NodeNamePath.Count < 1)
         {
            throw new ApplicationException("PwbSoapClient::GetXmlNodeValues -> AttributeList.Count == NodeNames.Count < 1 !");
         }

         string NodeName = NodeNamePath[0];
         // GetRange makes a new list for the rest of the path, so the caller's list is not
         // modified by the recursion.
         NodeNamePath = NodeNamePath.GetRange(1, NodeNamePath.Count - 1);

         // GetElementsByTagName returns matching descendants at any depth; the ParentNode test
         // below keeps only direct children of the current element.
         XmlNodeList CandidateNodes = ParentXmlElement.GetElementsByTagName(NodeName);
         List<XmlElement> SearchResult = new List<XmlElement>();

         foreach (XmlElement ResultNode in CandidateNodes)
         {
            if (ResultNode.ParentNode == ParentXmlElement)
            {
               if (NodeNamePath.Count == 0)
               {
                  // An empty attribute name or an empty expected value switches the filter off.
                  if (string.IsNullOrEmpty(AttrName) || string.IsNullOrEmpty(ExpectedAttrValue))
                  {
                     SearchResult.Add(ResultNode);
                  }
                  else
                  {
                     // GetAttribute returns an empty string for a missing attribute, so only an
                     // exact, case-sensitive match is kept.
                     string AttrValue = ResultNode.GetAttribute(AttrName);
                     if (AttrValue != null && AttrValue == ExpectedAttrValue)
                     {
                        SearchResult.Add(ResultNode);
                     }
                  }
               }
               else
               {
                  // The remaining names are resolved recursively from each matching child, and
                  // their results are appended in turn.
                  List<XmlElement> SearchSubresult = GetChildXmlElements(ResultNode, NodeNamePath, AttrName, ExpectedAttrValue);
                  SearchResult.AddRange(SearchSubresult);
               }
            }
         }
         return SearchResult;
      }


      public string GetNodeValueByXPath(XmlNode node, string xpath)
      {
         // With no match, SelectSingleNode returns null, which GetNodeValue passes on as null.
         XmlNode SelectedNode = node.SelectSingleNode(xpath);
         return GetNodeValue(SelectedNode);
      }

      public IDictionary<string, string> GetDialogNodeValues(XmlNode node)
      {
         // A null node gives an empty dictionary.
         IDictionary<string, string> retVal = new Dictionary<string, string>();
         if (node != null)
         {
            XmlNodeList children = node.SelectNodes("a");

            if (children != null)
            {
               foreach (XmlNode child in children)
               {
                  // Each direct a child is expected to carry a name attribute, which becomes the
                  // key; the value comes from GetNodeValue, so v children are joined by newlines.
                  XmlAttribute nameAtt = child.Attributes["name"];
                  string keyValue = nameAtt.Value;
                  string nodeValue = GetNodeValue(child);
                  // The first occurrence of a name wins; later duplicates are only reported
                  // through the debug writer.
                  if (!retVal.ContainsKey(keyValue))
                  {
                     retVal.Add(keyValue, nodeValue);
                  }
                  else
                  {
                     WriteLine(string.Format("XmlUtils.GetDialogNodeValues -> ignored duplicate attribute '{0}' with value '{1}'", 
                     new Object[]{keyValue, nodeValue}));
                  }
               }
            }
         }
         return retVal;
      }

      public List<string> GetXmlNodeValuesXPath(string XmlString, string XPathString)
      {
         StringReader StringReaderObj = new StringReader(XmlString);
         // The string is read with DTD processing on and no resolver. Each selected node
         // contributes its string value in selection order; for an element, that value is the
         // concatenation of all its text.
         XPathDocument PathDocument = new XPathDocument(XmlReader.Create(StringReaderObj, new XmlReaderSettings() { DtdProcessing = DtdProcessing.Parse, XmlResolver = null }));
         XPathNavigator PathNavigator = PathDocument.CreateNavigator();
         XPathExpression PathExpression = PathNavigator.Compile(XPathString);
         XPathNodeIterator ItemIterator = PathNavigator.Select(PathExpression);
         List<string> ResultValues = new List<string>();
         while (ItemIterator.MoveNext())
         {
            XPathNavigator it = ItemIterator.Current.Clone();
            ResultValues.Add(it.Value);
         }
         return ResultValues;
      }

      private void WriteLine(String StringToWrite)
      {
         // Without a writer set through SetDebugWriter, nothing is written.
         if (_DebugWriter != null)
         {
            _DebugWriter.WriteLine(StringToWrite);
         }
      }
   }
}
