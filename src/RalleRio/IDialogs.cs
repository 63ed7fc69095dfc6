/*
 * Callbacks to the user that the sync client relies on: choosing a direction, handling a lack of
 * vCards, prompting for and saving proxy credentials, and giving the version.
 */
using System;
using System.Windows.Forms;
using RalleRio.UI;

namespace RalleRio
{
    public interface IDialogs
    {
        SyncDirection ChooseDirection();

        NoVCardsAction ChooseNoVCardsAction();

        void AskCredentials(String server, String authHeader, bool https, out String proxyUserName, out String proxyPassword);

        void SaveCredentials(String proxyUserName, String proxyPassword, String proxyHost);

        String GetVersion();
    }
}
