/*
 * Drives the native time and product grant adapters against a database created in a temporary
 * folder, then checks that the rows they leave pass the grant proofs. The constructor seeds one
 * branch, register, user group, user, host group and time product. Each test sets an operator
 * HttpContext and opens the register's shift, builds a journal with that shift, prepares the cart
 * and accepts it, and then reads back the order, invoice, line and related rows through the
 * journal's marker.
 */
using System.Security.Claims;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using GizmoService;
using GizmoV3.Plugin.FenmeNo.Rewards;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GizmoV3.Plugin.FenmeNo.Tests;

/// <summary>
/// The grant steps below the SQL Server identity check: the plug-in's native adapter prepares and
/// accepts the host cart, and the rows it leaves must prove the grant.
/// </summary>
public sealed class GrantCartTests : IDisposable
{
    /// <summary>
    /// Reuses GrantLedgerTests' identity, which feeds the payload hash, the grant prefix and both
    /// scopes.
    /// </summary>
    private static readonly string Identity = GrantLedgerTests.Identity;
    /// <summary>
    /// New user and product GUIDs for each test instance.
    /// </summary>
    private readonly Guid _user = Guid.NewGuid(), _product = Guid.NewGuid();
    private readonly string _data = Directory.CreateTempSubdirectory("fenmeno-grant-cart-").FullName;
    private readonly ServiceProvider _services;

    public GrantCartTests()
    {
        // Services and database are built for each test on the temporary folder; the HTTP context
        // accessor is what OperatorShiftAsync sets.
        _services = new ServiceCollection().AddGizmoStandIn(_data).AddHttpContextAccessor().BuildServiceProvider();
        using var db = Db();
        db.Database.EnsureCreated();
        // Seeds the ids that the requests and scopes refer to: branch, register, user group, user
        // and host group 1, plus product 10 priced 50 with 5 points and 60 minutes.
        db.AddRange(new Branch { Id = 1 }, new Register { Id = 1, BranchId = 1 }, new UserGroup { Id = 1 },
            new UserMember { Id = 1, Guid = _user, BranchId = 1, UserGroupId = 1 }, new HostGroup { Id = 1, BranchId = 1, BillProfileId = 1 },
            new ProductTime { Id = 10, Guid = _product, Price = 50, Points = 5, Minutes = 60 });
        db.SaveChanges();
    }

    private DefaultDbContext Db() => _services.GetRequiredService<IGizmoDbContextProviderConcrete>().GetDbNonProxyContext();

    /// <summary>
    /// Acts as the operator (set here, outside an async method, so the caller keeps it) and opens
    /// the register's shift, as a grant's scope check does.
    /// </summary>
    private Task<int?> OperatorShiftAsync()
    {
        // The nameid 100 matches the 100 passed in both grant scopes.
        _services.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext
        {
            User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("nameid", "100"), new Claim(ClaimTypes.Role, "operator")], "Basic")),
            RequestServices = _services,
        };
        return OpenAsync();
        async Task<int?> OpenAsync()
        {
            using var db = Db();
            // The shift ensured for the register; its ShiftId goes into each grant's scope.
            return (await _services.GetRequiredService<ShiftRequirementService>().ShiftRegisterEnsureAsync(db, default)).ShiftId;
        }
    }

    [Fact]
    public async Task TimeGrantCartSellsFixedTimeForFreeAndItsRowsProveTheGrant()
    {
        var request = new TimeGrantRequest("grant-cart-0000001", 1, 1, 45);
        var hash = request.PayloadHash(Identity);
        // The third argument is the grant prefix followed by the payload hash; the rows are later
        // found by matching journal.Marker against the order's UserNote.
        var journal = new TimeGrantJournal(request, hash, request.GrantPrefix(Identity) + hash,
            new TimeGrantScope(Identity, _user, 100, 1, await OperatorShiftAsync(), 1, 1), "accepting", DateTimeOffset.UtcNow);
        var native = ActivatorUtilities.CreateInstance<NativeTimeGrant>(_services);
        // The cart returned by PrepareCartAsync is passed straight to AcceptAsync.
        await native.AcceptAsync(await native.PrepareCartAsync(journal, default), default);

        using var db = Db();
        // SingleAsync fails on zero rows or on more than one, so one grant must leave exactly one
        // order, one invoice and one fixed-time line.
        var order = await db.Set<ProductOrder>().SingleAsync(o => o.UserNote == journal.Marker);
        var invoice = await db.Set<Invoice>().SingleAsync(i => i.ProductOrderId == order.Id);
        var line = await db.Set<InvoiceLineTimeFixed>().Include(l => l.OrderLine).SingleAsync(l => l.InvoiceId == invoice.Id);
        var payments = await db.Set<InvoicePayment>().CountAsync(p => p.InvoiceId == invoice.Id);
        // The receipt echoes the request's 1, 1 and 45, adds the order, invoice and line ids, and
        // ends with two zeros.
        Assert.Equal(new TimeGrantReceipt(request.GrantId, 1, 1, 45, order.Id, invoice.Id, line.Id, 0, 0),
            TimeGrantProof.Validate(journal, order, invoice, line, payments));
    }

    [Fact]
    public async Task ProductGrantCartSellsTheTimeProductForFreeWithItsPointsAndItsRowsProveTheGrant()
    {
        var request = new ProductGrantRequest(new string('d', 64), 1, 1, 10);
        // The scope names the seeded product and its 5 points, which the receipt's last two values
        // must match.
        var journal = GrantLedgerTests.ProductJournal(request, new ProductGrantScope(Identity, _user, 100, 1, await OperatorShiftAsync(), 1, _product, 1, 5));
        var native = ActivatorUtilities.CreateInstance<NativeProductGrant>(_services);
        await native.AcceptAsync(await native.PrepareCartAsync(journal, default), default);

        using var db = Db();
        var order = await db.Set<ProductOrder>().SingleAsync(o => o.UserNote == journal.Marker);
        var invoice = await db.Set<Invoice>().SingleAsync(i => i.ProductOrderId == order.Id);
        var line = await db.Set<InvoiceLineTime>().Include(l => l.OrderLine).SingleAsync(l => l.InvoiceId == invoice.Id);
        // The points transaction that the line points to, and the count of invoice lines using it,
        // both go to the proof.
        var bonus = await db.Set<PointTransaction>().SingleAsync(p => p.Id == line.PointsTransactionId);
        var uses = await db.Set<InvoiceLine>().CountAsync(l => l.PointsTransactionId == bonus.Id);
        Assert.Equal(new ProductGrantReceipt(request.GrantId, 1, 1, 10, 1, order.Id, invoice.Id, line.Id, 0, 0, 5, 5),
            ProductGrantProof.Validate(journal, order, invoice, line, 0, bonus, uses));
    }

    public void Dispose()
    {
        // The services are disposed before the folder holding their data is deleted.
        _services.Dispose();
        Directory.Delete(_data, true);
    }
}
