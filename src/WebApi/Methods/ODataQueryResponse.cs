/*
 * One page of a Web API collection query: its rows ("value") and the link to the next page
 * ("@odata.nextLink"), null on the last page.
 */
namespace BraneNia.WebApi.Methods
{
    internal sealed record ODataQueryResponse<T>(T[] Value, string NextLink);
}
