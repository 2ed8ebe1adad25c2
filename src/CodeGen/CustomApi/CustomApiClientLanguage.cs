/*
 * The language of a generated custom API client (GenerateClientTarget). Nothing generates a client in a
 * language yet, so it names none.
 */
namespace BraneNia.CodeGen.CustomApi
{
  internal enum CustomApiClientLanguage
  {
  }
}
