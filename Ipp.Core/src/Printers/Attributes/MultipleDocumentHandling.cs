/*
 * Holds the keywords for collated and uncollated separate-document copies as read-only instance
 * fields.
 */
namespace Ipp.Core.Printers.Attributes
{
  public class MultipleDocumentHandling
  {
    public readonly string SeparateDocumentsColatedcopies = "separate-documents-collated-copies";
    public readonly string SeparateDocumentsUnColatedcopies = "separate-documents-uncollated-copies";
  }
}
