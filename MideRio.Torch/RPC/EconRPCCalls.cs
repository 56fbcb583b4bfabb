/*
 * Applies bank-account events received by RPC to the local MyBankingSystem and logs each one.
 * Create, remove and balance changes call the banking API directly, while transfers go through
 * Transfer_Server, which is looked up by reflection once.
 */
using System.Reflection;
using HarmonyLib;
using Sandbox.Game.GameSystems.BankingAndCurrency;
using MideRio.RPC;

namespace MideRio.Torch.RPC
{
    static class EconRPCCalls
    {
        /// <summary>
        /// OnTransfer invokes this with arguments in from, to, amount order, which must match the
        /// method's parameters.
        /// </summary>
        private static readonly MethodInfo TransferMethod = AccessTools.Method(typeof(MyBankingSystem), "Transfer_Server");

        [RPCCallee(1001u)]
        public static void OnAccountCreated(long ownerIdentifier, long startingBalance)
        {
            Plugin.Log.Info($"Bank account created for user {ownerIdentifier} with balance {startingBalance}");

            MyBankingSystem.Static.CreateAccount(ownerIdentifier, startingBalance);
        }
        [RPCCallee(1002u)]
        public static void OnAccountRemoved(long ownerIdentifier)
        {
            Plugin.Log.Info($"Bank account removed for user {ownerIdentifier}");

            MyBankingSystem.Static.RemoveAccount(ownerIdentifier);
        }
        [RPCCallee(1003u)]
        public static void OnBalanceChanged(long identifierId, long amount)
        {
            Plugin.Log.Info($"Balanced changed by {amount} for {identifierId}");
            // Called statically, unlike the other handlers, which go through
            // MyBankingSystem.Static.
            MyBankingSystem.ChangeBalance(identifierId, amount);
        }
        [RPCCallee(1004u)]
        public static void OnTransfer(long fromIdentifier, long toIdentifier, long amount)
        {
            Plugin.Log.Info($"Transferred {amount} credits from {fromIdentifier} to {toIdentifier}");
            TransferMethod.Invoke(MyBankingSystem.Static, new object[] { fromIdentifier, toIdentifier, amount });
        }
    }
}
