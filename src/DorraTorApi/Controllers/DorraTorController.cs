/*
 * Exposes the AG registry and the resource-agent actions over HTTP under api/DorraTor, passing
 * every call to the injected IDorraTorService and turning its results into status codes. Lookups
 * and deletes answer 404 when the service finds no AG, a repeated Add answers 409, and Action
 * picks a service method from the item's action string before calling it.
 */
using DorraTorApi.Interfaces;
using DorraTorApi.Models;
using Microsoft.AspNetCore.Mvc;

namespace DorraTorApi.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class DorraTorController : ControllerBase
    {
        private readonly IDorraTorService dorraTorService;

        public DorraTorController(IDorraTorService dorraTorService)
        {
            this.dorraTorService = dorraTorService;
        }

        [HttpGet]
        public IEnumerable<DorraTorItem> GetAll()
        {
            return dorraTorService.GetAll();
        }

        [HttpGet("{agName}")]
        public ActionResult<DorraTorItem> GetById(string agName)
        {
            var item = dorraTorService.GetById(agName);
            // A null item becomes 404; otherwise the implicit conversion to ActionResult returns
            // the item as a 200 body.
            return item == null ? NotFound() : item;
        }

        [HttpPost]
        public IActionResult Add(DorraTorItem item)
        {
            // The 201 reply carries a Location built from GetById and the new AgName, for example
            // api/DorraTor/ag1.
            return dorraTorService.Add(item) ? CreatedAtAction(nameof(GetById), new { agName = item.AgName }, item) : Conflict();
        }

        [HttpDelete("{agName}")]
        public IActionResult Delete(string agName)
        {
            return dorraTorService.Delete(agName) ? NoContent() : NotFound();
        }

        [HttpDelete]
        public IActionResult DeleteAll()
        {
            // DeleteAll returns nothing, so this answers 204 even when no AG is registered.
            dorraTorService.DeleteAll();
            return NoContent();
        }

        // Runs the resource-agent action that item.Action names on the registered AG.
        [HttpPut]
        public ActionResult<DorraTorReturn> Action(DorraTorItem item)
        {
            // Matching is done on the lowered string, so PreStart and prestart select the same
            // method; any other name leaves null.
            Func<DorraTorItem, DorraTorReturn?>? action = item.Action.ToLowerInvariant() switch
            {
                "start" => dorraTorService.Start,
                "stop" => dorraTorService.Stop,
                "promote" => dorraTorService.Promote,
                "demote" => dorraTorService.Demote,
                "monitor" => dorraTorService.Monitor,
                "prestart" => dorraTorService.PreStart,
                "poststop" => dorraTorService.PostStop,
                "prepromote" => dorraTorService.PrePromote,
                "postpromote" => dorraTorService.PostPromote,
                "predemote" => dorraTorService.PreDemote,
                _ => null,
            };
            // An unknown action answers 400 without calling the service; a known action whose
            // method returns null answers 404.
            if (action == null)
            {
                return BadRequest($"Unknown action '{item.Action}'.");
            }
            var result = action(item);
            return result == null ? NotFound() : result;
        }
    }
}
