/*
 * Mirrors banking changes to a remote peer by patching MyBankingSystem with Harmony and sending an
 * RPC through SocketConnection whenever an account is created, removed, has its balance changed or
 * takes part in a transfer. The three postfixes report only when the original method returned
 * true, so failed operations are never sent.
 */
using HarmonyLib;
using Sandbox.Game.GameSystems.BankingAndCurrency;
using MideRio.RPC;
using System;
using System.Collections.Generic;

namespace MideRio.Torch.Hooks
{
    [HarmonyPatch(typeof(MyBankingSystem))]
    static class EconHooks
    {
        [HarmonyPatch(nameof(MyBankingSystem.CreateAccount), new Type[] { typeof(long), typeof(long) })]
        [HarmonyPrefix]
        public static void AccountCreatedPrefix(Dictionary<long, MyAccount> ___m_accounts, long ownerIdentifier, long startingBalance)
        {
            // Runs as a prefix, so the private m_accounts dictionary (injected through Harmony's
            // triple-underscore field convention) is checked before CreateAccount can add to it;
            // an owner who already has an account produces no RPC, so repeated calls report only
            // once.
            if (!___m_accounts.ContainsKey(ownerIdentifier))
            {
                SocketConnection.SendRPCCall(1001, ownerIdentifier,
                    startingBalance);
            }
            
        }
        
        [HarmonyPatch(nameof(MyBankingSystem.RemoveAccount))]
        [HarmonyPostfix]
        public static void AccountRemovedPostfix(bool __result, long ownerIdentifier)
        {
            // __result is the original method's return value; false means no account was removed,
            // so nothing is reported.
            if (__result)
            {
                SocketConnection.SendRPCCall(1002, ownerIdentifier);
            }
        }

        [HarmonyPatch(nameof(MyBankingSystem.ChangeBalanceInternal))]
        [HarmonyPostfix]
        public static void BalanceChangedPostfix(bool __result, long identifierId, long amount)
        {
            if (__result)
            {
                // The amount argument is forwarded exactly as passed to ChangeBalanceInternal, not
                // a balance read back afterwards.
                SocketConnection.SendRPCCall(1003, identifierId, amount);
            }
        }

        [HarmonyPatch(nameof(MyBankingSystem.Transfer_Internal))]
        [HarmonyPostfix]
        public static void TransferPostfix(bool __result, long fromIdentifier, long toIdentifier, long amount)
        {
            if (__result)
            {
                SocketConnection.SendRPCCall(1004, fromIdentifier, toIdentifier, amount);
            }
        }
    }
}
