/*
 * Limits login attempts per account name over a fifteen-minute window. Each failed attempt is
 * stored as an unconsumed "login_attempt" challenge, keyed by a digest of the name. A valid
 * password consumes those challenges.
 */
using SoldaFen.Application.Abstractions;
using SoldaFen.Domain.Entities;

namespace SoldaFen.Application.Services;
 
public sealed class AccountLoginGuard(ISoldaFenDataSession data,IAccountSecrets secrets,IClock clock)
{
    public async Task<bool> RecordAsync(string normalizedName,bool passwordValid,CancellationToken ct)
    {
        var target=secrets.Digest("login-target",normalizedName);var now=clock.UtcNow.ToUnixTimeSeconds();var cutoff=now-15*60;
        return await data.ExecuteInTransactionAsync(async tx=>
        {
            var recent=data.AccountChallenges.Where(x=>x.Purpose=="login_attempt"&&x.TargetHash==target&&x.Created>cutoff&&!x.Consumed).ToList();
            // Ten unconsumed failures block even a correct password. For example, after ten
            // failures, the eleventh call throws without checking or recording anything.
            if(recent.Count>=10)throw new SoldaFen.Application.Common.ForbiddenException("Invalid credentials.");
            // Consuming the window's failures resets the count to zero for later attempts.
            if(passwordValid)foreach(var x in recent){x.Consumed=true;x.Revision++;}
            else data.Add(new AccountChallenge{Purpose="login_attempt",TargetHash=target,Created=now,Expires=now+15*60});
            await data.SaveChangesAsync(tx);return passwordValid;
        },ct);
    }
}
