// Stand-in for the host's shift and register checks (Gizmo.Server.Services.ShiftRequirementService)
// and the cart and shift exceptions (Gizmo.Server.Exceptions). The operator's register is the
// lowest-id register that is not deleted; a fiscal printer is not modelled.
using System.Net;
using System.Security.Claims;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Exceptions;
using Gizmo.Server.Services.Repositories;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Gizmo.Server.Exceptions
{
    public enum CartErrorCode { NotFound, UserUnavailable, ProductUnavailable, EntryNotFound, InvalidEntry, InvalidPayType, InvalidPayment, Empty, TimeRestricted }

    public enum ShiftExceptionErrorCode { Required, OperatorRequired }

    public sealed class CartException(CartErrorCode errorCode) : Exception($"Cart error {errorCode}.")
    {
        public CartErrorCode ErrorCode { get; } = errorCode;
    }

    public sealed class ShiftException(ShiftExceptionErrorCode errorCode) : Exception($"Shift error {errorCode}.")
    {
        public ShiftExceptionErrorCode ErrorCode { get; } = errorCode;
    }
}

namespace Gizmo.Server.Services.Repositories
{
    public sealed record ShiftRegisterValues(int? RegisterId, int? ShiftId);

    public sealed record TaxValues(bool IsFiscalizationEnabled);
}

namespace Gizmo.Server.Services
{
    /// <summary>Register, shift and policy checks for the operator of the current request.</summary>
    public sealed class ShiftRequirementService(IHttpContextAccessor http)
    {
        public ClaimsPrincipal? User => http.HttpContext?.User;

        private bool IsOperator => User?.IsInRole("operator") == true;

        public void ThrowIfNotHeld(string policy, HttpStatusCode status)
        {
            var context = http.HttpContext;
            if (context is null || !context.RequestServices.GetRequiredService<IAuthorizationService>()
                    .AuthorizeAsync(context.User, policy).GetAwaiter().GetResult().Succeeded)
                throw new UnauthorizedAccessException($"Policy {policy} is not held ({(int)status}).");
        }

        /// <summary>The operator's id from the "nameid" claim.</summary>
        public int ShiftOperatorEnsure()
            => IsOperator && int.TryParse(User!.FindFirstValue("nameid") ?? User.FindFirstValue(ClaimTypes.NameIdentifier), out var id) && id > 0
                ? id : throw new ShiftException(ShiftExceptionErrorCode.OperatorRequired);

        /// <summary>The register an operator works at; users have none.</summary>
        public async Task<int?> RegisterAsync(DefaultDbContext db, CancellationToken cancellationToken)
            => IsOperator ? await db.Set<Register>().AsNoTracking().Where(r => !r.IsDeleted).OrderBy(r => r.Id)
                .Select(r => (int?)r.Id).FirstOrDefaultAsync(cancellationToken) : null;

        /// <summary>The open shift of the operator's register.</summary>
        public async Task<int?> ShiftAsync(DefaultDbContext db, CancellationToken cancellationToken)
        {
            var registerId = await RegisterAsync(db, cancellationToken);
            return registerId is null ? null : await db.Set<Shift>().AsNoTracking()
                .Where(s => s.RegisterId == registerId && s.IsActive).OrderBy(s => s.Id)
                .Select(s => (int?)s.Id).FirstOrDefaultAsync(cancellationToken);
        }

        /// <summary>The register and its open shift, opening a shift for the operator when none is open.</summary>
        public async Task<ShiftRegisterValues> ShiftRegisterEnsureAsync(DefaultDbContext db, CancellationToken cancellationToken)
        {
            var registerId = await RegisterAsync(db, cancellationToken);
            if (registerId is null) return new(null, null);
            var shiftId = await ShiftAsync(db, cancellationToken);
            if (shiftId is null)
            {
                var shift = new Shift { RegisterId = registerId.Value, OperatorId = ShiftOperatorEnsure(), IsActive = true };
                db.Add(shift);
                await db.SaveChangesAsync(cancellationToken);
                shiftId = shift.Id;
            }
            return new(registerId, shiftId);
        }

        /// <summary>No fiscal printer is attached to the stand-in, so fiscalization is off in every branch.</summary>
        public Task<TaxValues> TaxValuesAsync(int branchId, DefaultDbContext db, CancellationToken cancellationToken)
            => Task.FromResult(new TaxValues(false));
    }
}
