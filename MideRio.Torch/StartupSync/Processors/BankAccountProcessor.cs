/*
 * Carries bank balances between the checkpoint's banking session component and the controller's
 * sync data. Save copies each account's owner and balance out, Clear empties the component's
 * accounts, and Load appends one account entry per synced balance, each with an empty log. If the
 * checkpoint has no banking component, Load and Clear do nothing and Save yields an empty list.
 */
using MideRio.DatabaseEntities;
using MideRio.PacketHandlers;
using VRage.Game;
using VRage.Game.ObjectBuilders.Components.BankingAndCurrency;

namespace MideRio.Torch.StartupSync.Processors;

internal class BankAccountProcessor : IProcessor
{
    public void Load(MyObjectBuilder_Checkpoint checkpoint, SyncData data)
    {
        var ob = GetBankingSystem(checkpoint);

        if (ob == null || data.BankAccounts == null)
            return;

        Plugin.Log.Info($"Received {data.BankAccounts.Count} bank accounts from controller");
        
        ob.Accounts.AddRange(data.BankAccounts.Select(x => new MyObjectBuilder_BankingSystem.MyObjectBuilder_AccountEntry()
            {
                Account = new MyObjectBuilder_Account()
                {
                    Balance = x.Amount,
                    Log = new(),
                    OwnerIdentifier = x.Id,
                    SubtypeName = "MyBankingSystem"
                },
                OwnerIdentifier = x.Id
            }
        ));
    }

    public void Save(MyObjectBuilder_Checkpoint checkpoint, MyObjectBuilder_Sector world, SyncData data)
    {
        data.BankAccounts = GetBankingSystem(checkpoint)?.Accounts.Select(x => new BankAccount()
        {
            Amount = x.Account.Balance, Id = x.OwnerIdentifier
        }).ToList() ?? new();
    }

    public void Clear(MyObjectBuilder_Checkpoint checkpoint)
    {
        GetBankingSystem(checkpoint)?.Accounts.Clear();
    }

    private static MyObjectBuilder_BankingSystem? GetBankingSystem(MyObjectBuilder_Checkpoint checkpoint)
    {
        // FirstOrDefault returns null when no component matches, and casting null gives null,
        // which the callers check with ?. or ==.
        return (MyObjectBuilder_BankingSystem)checkpoint.SessionComponents.FirstOrDefault(x => x is MyObjectBuilder_BankingSystem);
    }
}
