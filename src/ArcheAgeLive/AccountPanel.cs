/*
 * Overlay panel that shows the linked account and lets the user start a browser-based
 * authorization or unlink it. Render derives every label and button state from the shared account
 * object and the busy flag. Connect sets busy, awaits the account's connect call, and clears busy
 * on success or on the caught failures. Account change events are queued to the UI thread. Closing
 * the panel cancels any pending connection and unsubscribes.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace ArcheAgeLive;

sealed class AccountPanel : Overlay {
    /// <summary>
    /// Cancelled only when the panel closes; its token is passed to the account connect call, so a
    /// pending authorization stops with the window.
    /// </summary>
    readonly CancellationTokenSource cancel = new();
    readonly TextBlock account = Ui.Text("", 15, strong: true);
    readonly TextBlock status = Ui.Text("", 11);
    readonly Button connect;
    readonly Button disconnect;
    /// <summary>
    /// True while a connect attempt is awaited; it disables the connect button, switches the status
    /// text, and makes a second click return early.
    /// </summary>
    bool busy;

    internal AccountPanel(Shell app) : base(app, "ArcheAgeLive · Compte Obronex", 420) {
        Layout.Children.Add(Header("COMPTE OBRONEX", Ui.Icon("close", Close, "Fermer")));
        Layout.Children.Add(Ui.Card(Ui.Stack(Ui.Text("TON COMPTE", 10, "#A7B9DA"), account), "#55253850"));
        status.TextWrapping = TextWrapping.Wrap;
        status.Margin = new(5, 10, 5, 10);
        Layout.Children.Add(status);
        connect = Ui.Button("Se connecter à Obronex", () => _ = Connect());
        Layout.Children.Add(connect);
        Layout.Children.Add(Ui.Button("Ouvrir mon personnage sur le site", () => Open(new("https://obronex.example/archeage-chronicles/character"))));
        disconnect = Ui.Button("Déconnecter ArcheAgeLive", () => { app.Account.Disconnect(); Render(); });
        Layout.Children.Add(disconnect);
        var note = Ui.Text("L’autorisation s’ouvre dans ton navigateur, sur la page ArcheAgeLive d’Obronex. Ton pseudo en jeu est lu séparément dans Character. Aucun combat n’est envoyé automatiquement.", 11, color: "#A8B9D1");
        note.TextWrapping = TextWrapping.Wrap;
        note.Margin = new(5, 12, 5, 8);
        Layout.Children.Add(note);
        app.Account.Changed += Changed;
        // Unsubscribing here stops the shared account object from re-rendering a closed panel.
        Closed += (_, _) => { cancel.Cancel(); app.Account.Changed -= Changed; };
        Render();
    }

    /// <summary>
    /// BeginInvoke queues Render on this panel's dispatcher, so the event can be raised from any
    /// thread.
    /// </summary>
    void Changed() => Dispatcher.BeginInvoke(Render);

    void Render() {
        account.Text = OwnerApp.Account.Username;
        // Exactly one of connect and disconnect is visible at a time.
        connect.Visibility = OwnerApp.Account.Connected ? Visibility.Collapsed : Visibility.Visible;
        disconnect.Visibility = OwnerApp.Account.Connected ? Visibility.Visible : Visibility.Collapsed;
        connect.IsEnabled = !busy;
        status.Text = busy
            ? "Autorise la connexion dans ton navigateur. Cette fenêtre peut rester ouverte."
            : OwnerApp.Account.Connected
                ? "Compte lié à ArcheAgeLive. La connexion d’AionLive reste indépendante."
                : "Connecte ton compte Obronex pour retrouver ton espace personnel.";
    }

    async Task Connect() {
        if (busy) return;
        busy = true;
        Render();
        try {
            // Open is handed over so the account code can launch its authorization page through
            // the shell.
            await OwnerApp.Account.Connect(Open, cancel.Token);
            busy = false;
            Render();
        } catch (OperationCanceledException) {
            busy = false;
            // Render runs only if the panel's own token was not cancelled, and that case is
            // reported as an expired request; after a close, nothing is redrawn.
            if (!cancel.IsCancellationRequested) { Render(); status.Text = "La demande a expiré. Tu peux réessayer."; }
        } catch (Exception error) when (error is HttpRequestException or IOException or InvalidDataException or JsonException or CryptographicException or Win32Exception) {
            busy = false;
            Render();
            // InvalidDataException messages are shown as they are; every other caught error gets a
            // generic retry message.
            status.Text = error is InvalidDataException ? error.Message : "Connexion impossible pour le moment. Réessaie depuis ce bouton.";
        }
    }

    /// <summary>
    /// UseShellExecute makes the OS open the address with its default handler, normally the
    /// browser.
    /// </summary>
    static void Open(Uri uri) => Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
}
