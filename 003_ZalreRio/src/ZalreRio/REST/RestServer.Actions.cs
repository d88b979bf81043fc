/*
 * Wires the action list and undo routes, handing each handler the server's Journal through a
 * static field shared by every instance.
 */
using ZalreRio.Core;
using ZalreRio.REST.Handlers;

namespace ZalreRio.REST
{
    public sealed partial class RestServer
    {
        /// <summary>Told the volume and mute an undo set, so the hub does not record that change again.</summary>
        public System.Action<float, bool> VolumeRestored { get; set; }

        partial void RegisterActionsRoutes()
        {
            var a = new ActionsHandler(Settings);
            ActionsHandler.Journal = Journal;
            Routes.Get("/actions", a.GetActions);
        }

        partial void RegisterUndoRoutes()
        {
            var u = new UndoHandler(Access, Settings);
            UndoHandler.Journal = Journal;
            // Undo performing is set up only when Api is set, and VolumeRestored is read here, at
            // registration, so a callback assigned later never reaches the performer.
            if (Api != null) UndoHandler.Performer = new UndoPerformer(Api, Journal, AutoQEngine?.QueueUndo, Plugins.MBXQueueApi, CueResolver.RegisterPendingSeek, VolumeRestored);
            Routes.Get("/undo", u.GetUndo);
            Routes.Post("/undo/last", u.PostUndo);
        }
    }
}
