/*
 * Registry of AGs by name plus one method per resource-agent action; the controller turns a null
 * from GetById or an action into 404, a false from Add into 409 and a false from Delete into 404.
 */
using DorraTorApi.Models;

namespace DorraTorApi.Interfaces
{
    public interface IDorraTorService
    {
        IEnumerable<DorraTorItem> GetAll();
        DorraTorItem? GetById(string agName);
        bool Add(DorraTorItem item);
        bool Delete(string agName);
        void DeleteAll();
        DorraTorReturn? Start(DorraTorItem item);
        DorraTorReturn? Stop(DorraTorItem item);
        DorraTorReturn? Promote(DorraTorItem item);
        DorraTorReturn? Demote(DorraTorItem item);
        DorraTorReturn? Monitor(DorraTorItem item);
        DorraTorReturn? PreStart(DorraTorItem item);
        DorraTorReturn? PostStop(DorraTorItem item);
        DorraTorReturn? PrePromote(DorraTorItem item);
        DorraTorReturn? PostPromote(DorraTorItem item);
        DorraTorReturn? PreDemote(DorraTorItem item);
    }
}
