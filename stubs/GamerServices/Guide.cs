// Stand-in for Microsoft.Xna.Framework.GamerServices (XNA 4.0's sign-in and marketplace
// services, not in MonoGame): the game always runs as a trial that nothing here can buy or
// turn off (only a test may), and one local gamer is signed in.

#region Using Statements
using System;
#endregion

namespace Microsoft.Xna.Framework.GamerServices
{
    public static class Guide
    {
        // Only a test may turn the trial off
        public static bool IsTrialMode { get; internal set; } = true;

        // Only a test may show the guide
        public static bool IsVisible { get; internal set; }

        // There is no marketplace: nothing is bought
        public static void ShowMarketplace(PlayerIndex PlayerIndex)
        {
        }
    }

    public class Gamer
    {
        public static readonly SignedInGamerCollection SignedInGamers = new SignedInGamerCollection();

        public string Gamertag { get; internal set; }
    }

    public sealed class SignedInGamer : Gamer
    {
        public readonly GamerPrivileges Privileges = new GamerPrivileges();
    }

    public sealed class GamerPrivileges
    {
        /// <summary>
        /// Always true in this stub, whereas XNA reports the signed-in profile's actual privilege.
        /// </summary>
        public bool AllowPurchaseContent
        {
            get { return true; }
        }
    }

    public sealed class SignedInGamerCollection
    {
        readonly SignedInGamer LocalGamer = new SignedInGamer() { Gamertag = Environment.UserName };

        // The one local gamer plays as player one
        public SignedInGamer this[PlayerIndex Index]
        {
            get { return Index == PlayerIndex.One ? LocalGamer : null; }
        }
    }
}
