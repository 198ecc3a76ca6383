// Stands in for XNA 4's Xbox Live services (Microsoft.Xna.Framework.GamerServices): one local profile, no Live, no marketplace.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Microsoft.Xna.Framework.GamerServices
{
    public class GamerServicesComponent : GameComponent
    {
        public GamerServicesComponent(Game game)
            : base(game)
        {
        }
    }

    public class GamerPrivileges
    {
        public bool AllowPurchaseContent { get { return false; } }
    }

    public class SignedInGamer
    {
        public static event EventHandler<SignedInEventArgs> SignedIn;
        public static event EventHandler<SignedOutEventArgs> SignedOut;
        public static readonly SignedInGamerCollection SignedInGamers = new SignedInGamerCollection();

        public PlayerIndex PlayerIndex;
        public bool IsSignedInToLive { get { return false; } }
        public GamerPrivileges Privileges = new GamerPrivileges();

        internal static void SignIn(PlayerIndex index)
        {
            if (SignedInGamers[index] != null)
                return;
            SignedInGamer gamer = new SignedInGamer();
            gamer.PlayerIndex = index;
            SignedInGamers.Gamers[(int)index] = gamer;
            if (SignedIn != null)
                SignedIn(null, new SignedInEventArgs(gamer));
        }
    }

    public class SignedInGamerCollection
    {
        internal SignedInGamer[] Gamers = new SignedInGamer[4];

        public SignedInGamer this[PlayerIndex index] { get { return Gamers[(int)index]; } }
    }

    public class SignedInEventArgs : EventArgs
    {
        public SignedInGamer Gamer;

        public SignedInEventArgs(SignedInGamer gamer)
        {
            Gamer = gamer;
        }
    }

    public class SignedOutEventArgs : EventArgs
    {
        public SignedInGamer Gamer;
    }

    public enum MessageBoxIcon
    {
        None,
        Error,
        Warning,
        Alert
    }

    public class GuideAlreadyVisibleException : Exception
    {
    }

    public static class Guide
    {
        // Unpaid: only a test's own call may set this.
        public static bool IsTrialMode { get; set; } = true;

        /// <summary>
        /// Always false in this stub, unlike XNA, where it is true while the Guide is on screen.
        /// </summary>
        public static bool IsVisible { get { return false; } }

        // The local profile signs in on player one at once.
        public static void ShowSignIn(int paneCount, bool onlineOnly)
        {
            SignedInGamer.SignIn(PlayerIndex.One);
        }

        /// <summary>
        /// Empty body in this stub: nothing is shown, unlike XNA, which opens the marketplace for
        /// that player.
        /// </summary>
        public static void ShowMarketplace(PlayerIndex player)
        {
        }

        // Writes the box to the console and completes as dismissed (B pressed): the result is null.
        public static IAsyncResult BeginShowMessageBox(string title, string text, IEnumerable<string> buttons, int focusButton,
            MessageBoxIcon icon, AsyncCallback callback, object state)
        {
            Console.WriteLine("[Guide] " + title + ": " + text + " [" + string.Join(" | ", buttons) + "]");
            return Microsoft.Xna.Framework.Storage.CompletedResult.Complete(null, callback, state);
        }

        /// <summary>
        /// Ignores its argument and gives null, unlike XNA, which returns the pressed button's
        /// index.
        /// </summary>
        public static int? EndShowMessageBox(IAsyncResult result)
        {
            return null;
        }
    }
}
