using ZalreRio.Core;
using ZalreRio.REST.Handlers;

namespace ZalreRio.REST
{
    public sealed partial class RestServer
    {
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
            if (Api != null) UndoHandler.Performer = new UndoPerformer(Api, Journal, null, Plugins.MBXQueueApi);
            Routes.Get("/undo", u.GetUndo);
            Routes.Post("/undo/last", u.PostUndo);
        }
    }
}
