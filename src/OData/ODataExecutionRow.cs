/*
 * Holds one request's run state, response and elapsed time; State starts as Pending until a run
 * updates it.
 */
namespace BraneNia.OData;

internal sealed class ODataExecutionRow
{
   public int Id { get; internal set; }
   public ODataRequest Request { get; internal set; }
   public string State { get; internal set; } = "Pending";
   public string Message { get; internal set; }
   public ODataResponse Response { get; internal set; }
   public double ElapsedMilliseconds { get; internal set; }
   public bool BodyAvailable { get; internal set; }
   internal bool DetailsLoaded { get; set; }
   internal bool DetailsLoading { get; set; }
}
