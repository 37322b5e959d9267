/*
 * Operator endpoints for a running webhook module's quarantine: stream a ZIP export, archive
 * exported events once the caller returns that export's receipt, and record that rejected events
 * were reconciled. Each endpoint finds the module among WebhookModule.Instances by PublicId and
 * answers 404 if it is not there. One static single-slot semaphore serializes exports for the
 * whole process. Export takes the slot without waiting and hands a lease to ExportResult. The
 * lease is released when the body has been written or when the response is disposed, whichever
 * comes first. Archive and Acknowledge act only after exact confirm strings are sent.
 */
using System.IO.Compression;
using Gizmo.Extensibility.Abstractions;
using GizmoV3.Plugin.FenmeNo.Webhook;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace GizmoV3.Plugin.FenmeNo.Controllers;

[ModuleController]
[ApiController]
[Route("/api/fenmeno/webhook/{publicId:guid}/quarantine")]
[Authorize(AuthenticationSchemes="Basic", Roles="operator", Policy="access-web-api")]
public sealed class WebhookArchiveController(ILogger<WebhookArchiveController> logger) : ControllerBase
{
    /// <summary>
    /// The initial count of 1 and the static field allow at most one export at a time across all
    /// requests.
    /// </summary>
    private static readonly System.Threading.SemaphoreSlim ExportSlot=new(1);
    /// <summary>
    /// Matches only when PublicId is stored in the lowercase hyphenated form that Guid.ToString()
    /// produces.
    /// </summary>
    static WebhookModule? Find(Guid id)=>WebhookModule.Instances.FirstOrDefault(i=>i.PublicId==id.ToString());
    /// <summary>
    /// Dispose can be reached twice, from ExportResult's finally and from the response's dispose
    /// registration. The Interlocked swap makes Release run only once, since a second Release would
    /// raise the count to 2 and let two exports run.
    /// </summary>
    sealed class ExportLease(System.Threading.SemaphoreSlim gate):IDisposable{
        int _disposed;
        public void Dispose(){if(Interlocked.Exchange(ref _disposed,1)==0)gate.Release();}
    }
    sealed class ExportResult(WebhookModule hook,IDisposable lease,ILogger logger,string actor):IActionResult{
        public async Task ExecuteResultAsync(ActionContext context){
            try{
                context.HttpContext.Response.ContentType="application/zip";
                context.HttpContext.Response.Headers.CacheControl="no-store";
                context.HttpContext.Response.Headers.ContentDisposition=$"attachment; filename=fenmeno-webhook-{hook.PublicId}-{DateTime.UtcNow:yyyyMMddHHmmss}.zip";
                // RequestAborted stops the stream if the client disconnects. The headers above are
                // set first because they must precede the body.
                await hook.ExportQuarantineAsync(context.HttpContext.Response.Body,context.HttpContext.RequestAborted);
                logger.LogInformation("FenmeNo webhook {Id}: operator {Operator} downloaded a quarantine export; no events deleted",hook.PublicId,actor);
            }finally{lease.Dispose();}
        }
    }
    [HttpGet("export")]
    public IActionResult Export(Guid publicId)
    {
        var hook=Find(publicId); if(hook==null)return NotFound(new{error="webhook_not_running"});
        // Wait(0) returns at once instead of queuing, so a second concurrent export gets 429.
        if(!ExportSlot.Wait(0))return StatusCode(429,new{error="export_busy",message="Another quarantine export is running"});
        var lease=new ExportLease(ExportSlot);
        // Registering the lease with the response frees the slot even if ExportResult never runs.
        HttpContext?.Response.RegisterForDispose(lease);
        return new ExportResult(hook,lease,logger,User.Identity?.Name??"?");
    }
    public sealed class ArchiveRequest{
        public string? Confirm{get;set;}
        public WebhookSpool.ArchiveReceipt? Receipt{get;set;}
    }
    public sealed class ReconciliationRequest{
        public string? Confirm{get;set;}
        public long RejectedEvents{get;set;}
    }
    [HttpPost("archive")]
    [RequestSizeLimit(256*1024)]
    public IActionResult Archive(Guid publicId,[FromBody]ArchiveRequest request)
    {
        // The receipt must name the v1 format and list between 1 and MaxExportEvents (1000) items.
        if(request?.Confirm!="exported-and-verified"||request.Receipt?.Format!="fenmeno-webhook-quarantine-v1"||request.Receipt.Items==null||request.Receipt.Items.Count<1||request.Receipt.Items.Count>WebhookLimits.MaxExportEvents)
            return BadRequest(new{error="verified_export_receipt_required",message="Save and verify the complete ZIP, then send its receipt.json and confirm=exported-and-verified"});
        var hook=Find(publicId); if(hook==null)return NotFound(new{error="webhook_not_running"});
        var result=hook.ArchiveExported(request.Receipt);
        logger.LogWarning("FenmeNo webhook {Id}: operator {Operator} acknowledged verified export; archived {Count}, retained {Retained}",publicId,User.Identity?.Name??"?",result.Archived,result.Retained);
        return Ok(new{archived=result.Archived,retained=result.Retained});
    }
    [HttpPost("acknowledge-reconciliation")]
    public IActionResult Acknowledge(Guid publicId,[FromBody]ReconciliationRequest request)
    {
        // Zero rejected events is accepted. Only negative counts and a wrong confirm string give
        // 400.
        if(request?.Confirm!="missed-data-reconciled"||request.RejectedEvents<0)
            return BadRequest(new{error="reconciliation_confirmation_required"});
        var hook=Find(publicId); if(hook==null)return NotFound(new{error="webhook_not_running"});
        // A false result maps to 409, so the caller rereads storage status and retries.
        if(!hook.AcknowledgeReconciliation(request.RejectedEvents))
            return Conflict(new{error="storage_changed_or_state_not_durable",message="Read current storage status and reconcile newly missed events before retrying"});
        logger.LogWarning("FenmeNo webhook {Id}: operator {Operator} confirmed reconciliation through rejected event count {Count}",publicId,User.Identity?.Name??"?",request.RejectedEvents);
        return Ok(new{rejectedEvents=request.RejectedEvents});
    }
}
