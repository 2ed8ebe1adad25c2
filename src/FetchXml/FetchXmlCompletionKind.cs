/*
 * What a FetchXmlCompletionContext completes at the caret: an element name after '<', an attribute
 * name in a start tag, an attribute value between quotes, the text of a condition's value element,
 * or the name of a closing tag after "</".
 */
namespace BraneNia.FetchXml;

internal enum FetchXmlCompletionKind
{
    ElementName,
    AttributeName,
    AttributeValue,
    ConditionValue,
    ClosingElementName,
}
