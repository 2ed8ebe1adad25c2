/*
 * Holds one generated client file's name and its text content.
 */
namespace BraneNia.CodeGen.CustomApi;

internal sealed class GeneratedClient(string fileName, string content)
{
  public string FileName { get; } = fileName;
  public string Content { get; } = content;
}
