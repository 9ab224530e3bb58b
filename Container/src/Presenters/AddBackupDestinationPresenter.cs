/*
 * Lets the user pick a backup destination type and hands that choice to the matching presenter.
 * The constructor initializes the view with the model's static data before storing it and
 * subscribing to its type-selected event. Run only brings the view to the front, and each later
 * selection runs either the local or the Dropbox presenter passed in.
 */
using Container.Models;
using Container.Models.Interfaces;
using Container.Services.BackupEngine.BackupDestinations;
using Container.Services.Config;
using Container.StaticData;
using Container.Views.Interfaces;
using System;
using Utils;

namespace Container.Presenters
{
    public class AddBackupDestinationPresenter : IRunnable
    {
        private IAddBackupDestinationView view = null;
        
        public AddBackupDestinationPresenter(
            IAddBackupDestinationModel model, 
            IAddBackupDestinationView view, 
            object parentView,
            IRunnable addLocalBackupDestinationPresenter,
            IRunnable addDropboxBackupDestinationPresenter)
        {
            view.Initialize(model.GetStaticData(), parentView);

            this.view = view;

            this.view.BackupDestinationTypeSelected += (type) =>
            { 
                if (type == BackupDestinationType.Local)
                    addLocalBackupDestinationPresenter.Run();
                else if (type == BackupDestinationType.Dropbox)
                    addDropboxBackupDestinationPresenter.Run();
                else
                {
                    // Any type other than Local or Dropbox is logged and thrown from inside the
                    // event handler, so the exception surfaces in whatever code raised the view's
                    // event.
                    var message = String.Format("No presenter for {0} destination", type);
                    Logger.Error(message);
                    throw new InvalidOperationException(message);
                }
            };
        }

        public void Run()
        {
            this.view.ShowView(bringToFront: true);
        }
    }
}
