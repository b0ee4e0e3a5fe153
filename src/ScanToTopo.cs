/*
 * Builds the add-in's Revit ribbon tab and its single panel of command buttons at startup, and
 * registers a dockable pane whose shared state is kept current by application and document events.
 * OnStartup creates the tab and panel, registers the pane, then adds each button through
 * AddButton, which attaches embedded icons and, for licensed tools, LicensedCommandAvailability.
 * That class lets Revit grey out licensed buttons while LicenseValidator reports no valid license.
 * The event handlers write into ProjectColorState and tell TabOverlayManager to drop its cache and
 * refresh. The overlay is switched on or off to follow whether the pane is shown.
 */
using System;
using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using ScanToTopo.Commands;
using ScanToTopo.Core;

namespace ScanToTopo
{
    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class App : IExternalApplication
    {
        private const string TabName = "BimSwift";
        private const string PanelName = "Outils";

        public Result OnStartup(UIControlledApplication application)
        {
            TrialState.EnsureStarted();

            // Any exception from creating the tab, such as when the tab name is already in use, is
            // swallowed, so startup continues and the panel is added to the tab of that name.
            try { application.CreateRibbonTab(TabName); } catch { }

            RibbonPanel panel = application.CreateRibbonPanel(TabName, PanelName);
            // Every PushButtonData gets this same path, so Revit loads each command type from the
            // assembly that is running this code.
            string assemblyPath = Assembly.GetExecutingAssembly().Location;

            // The pane is registered here, during OnStartup, because the Revit API only accepts
            // dockable pane registration while the application is starting up.
            RegisterProjectColorPane(application);

            // Passing requireLicense false leaves AvailabilityClassName unset, so this button
            // stays enabled even when no license is installed.
            AddButton(panel, assemblyPath, "ActivateLicense", Localization.T("btn.license"), typeof(ActivateLicenseCommand), Localization.T("btn.license.tip"),
                "Toujours accessible, même sans licence active, pour pouvoir en installer une.", "icon_license", requireLicense: false);

            AddButton(panel, assemblyPath, "DiagnosticTabWindows", Localization.T("btn.diagnostic"), typeof(DiagnosticTabWindowsCommand), Localization.T("btn.diagnostic.tip"),
                "Prépare une future fonctionnalité de coloration des onglets de vues. Ne modifie rien dans Revit.", "icon_license", requireLicense: false);

            AddButton(panel, assemblyPath, "OpenBcf", Localization.T("btn.bcfreader"), typeof(OpenBcfCommand), Localization.T("btn.bcfreader.tip"),
                "Vignette + zoom dans Revit quand une correspondance directe avec les éléments du document actif est trouvée.", "icon_bcfreader");

            AddButton(panel, assemblyPath, "ToggleProjectColorPane", Localization.T("btn.projects"), typeof(ToggleProjectColorPaneCommand), Localization.T("btn.projects.tip"),
                "Ancrable où tu veux (comme le Navigateur de projet). Clic droit sur un projet dans le panneau pour lui assigner une couleur (20 couleurs proposées, plus une couleur personnalisée illimitée). Colore aussi les onglets de vues correspondants (voir README).", "icon_projects");

            AddButton(panel, assemblyPath, "CreateTopoFromScan", Localization.T("btn.terrain"), typeof(CreateTopoFromScanCommand), Localization.T("btn.terrain.tip"),
                "Analyse le nuage de points par tuiles, garde les points les plus bas de chaque cellule de grille, élimine les valeurs aberrantes, puis crée la surface topographique.",
                "icon_terrain");

            AddButton(panel, assemblyPath, "ClassifyIfc", Localization.T("btn.ifc"), typeof(ClassifyIfcCommand), Localization.T("btn.ifc.tip"), "Correction automatique optionnelle avec vérification par relecture (le rapport n'annonce jamais \"corrigé\" sans avoir vérifié que ça a réellement pris effet). Crée automatiquement le paramètre IFC si besoin. Rapport CSV détaillé.", "icon_ifc");

            AddButton(panel, assemblyPath, "CheckIfcPropertySets", Localization.T("btn.pset"), typeof(CheckIfcPropertySetsCommand), Localization.T("btn.pset.tip"),
                "Volontairement limité à un petit nombre de classes bien établies (murs, portes, dalles, poteaux, poutres, toitures) pour rester fiable plutôt que de deviner.", "icon_pset");

            AddButton(panel, assemblyPath, "ImportPropertySet", Localization.T("btn.importpset"), typeof(ImportPropertySetCommand), Localization.T("btn.importpset.tip"),
                "Format attendu : colonnes PropertySet, Parametre, Type (Texte/Nombre/OuiNon), Categories (plusieurs catégories séparées par une virgule). Crée de vrais paramètres partagés liés aux catégories indiquées, modifiables ensuite normalement sur les éléments.", "icon_import");

            AddButton(panel, assemblyPath, "ExportParameters", Localization.T("btn.exportparams"), typeof(ExportParametersCommand), Localization.T("btn.exportparams.tip"),
                "Une ligne par élément, une colonne par paramètre rencontré (instance et type).", "icon_export");

            AddButton(panel, assemblyPath, "ImportParameters", Localization.T("btn.importparams"), typeof(ImportParametersCommand), Localization.T("btn.importparams.tip"),
                "Crée automatiquement un paramètre texte, nombre ou oui/non pour toute nouvelle colonne ajoutée.", "icon_import");

            AddButton(panel, assemblyPath, "ExportSchedule", Localization.T("Export Excel"), typeof(ExportScheduleCommand), Localization.T("Exporter la nomenclature active en Excel"),
                "Une ligne par élément listé, une colonne par champ visible de la nomenclature, dans l'ordre de la nomenclature.", "icon_schedule_export");

            AddButton(panel, assemblyPath, "ImportSchedule", Localization.T("Réimport Excel"), typeof(ImportScheduleCommand), Localization.T("Réimporter un fichier Excel dans la nomenclature active"),
                "Crée automatiquement un paramètre pour toute nouvelle colonne ajoutée dans Excel, comme Réimporter Excel.", "icon_schedule_import");

            AddButton(panel, assemblyPath, "ParameterManager", Localization.T("btn.parammanager"), typeof(ParameterManagerCommand), Localization.T("btn.parammanager.tip"),
                "Détecte les doublons potentiels (même nom, définitions différentes) et les paramètres sans valeur trouvée sur un échantillon d'éléments. Peut aussi copier une valeur d'un paramètre vers un autre sur une sélection de catégories.", "icon_parammanager");

            AddButton(panel, assemblyPath, "ModelChecker", Localization.T("btn.modelchecker"), typeof(ModelCheckerCommand), Localization.T("btn.modelchecker.tip"),
                "Lecture seule pour le rapport CSV : n'importe quoi n'est jamais modifié. Avertissements Revit, éléments physiques anormalement loin de l'origine du projet, niveaux sans aucun élément rattaché. Export BCF optionnel en complément, pour zoomer directement sur les éléments et niveaux concernés.", "icon_modelchecker");

            AddButton(panel, assemblyPath, "QuantityManager", Localization.T("btn.quantitymanager"), typeof(QuantityManagerCommand), Localization.T("btn.quantitymanager.tip"),
                "Propose d'abord la liste des catégories réellement présentes dans le projet pour choisir lesquelles inclure (une ligne par catégorie : nombre, surface, volume, longueur totale), pensé pour les métrés/chiffrages plutôt qu'un export ligne par ligne comme la Nomenclature.", "icon_quantitymanager");

            AddButton(panel, assemblyPath, "ClashDetection", Localization.T("btn.clash"), typeof(ClashDetectionCommand), Localization.T("btn.clash.tip"), "Filtrage rapide par boîtes englobantes puis intersection géométrique précise sur les paires candidates seulement. Lecture seule, rapport CSV avec coordonnées.", "icon_clash");

            AddButton(panel, assemblyPath, "DuplicateDetection", Localization.T("btn.duplicates"), typeof(DuplicateDetectionCommand), Localization.T("btn.duplicates.tip"), "Cause fréquente et discrète d'erreurs de métrés/devis. Ne supprime rien automatiquement.", "icon_duplicates");

            AddButton(panel, assemblyPath, "SelectById", Localization.T("btn.selectbyid"), typeof(SelectByIdCommand), Localization.T("btn.selectbyid.tip"),
                "Saisis un ElementId : s'il existe dans le document actif, il est sélectionné et la vue zoome dessus.", "icon_selectbyid");

            AddButton(panel, assemblyPath, "OpenHelp", Localization.T("btn.help"), typeof(OpenHelpCommand), Localization.T("btn.help.tip"),
                "Ouvre la page d'aide intégrée (résumé de chaque outil) dans le navigateur par défaut.", "icon_help", requireLicense: false);

            // The buttons already exist at this point; this check only informs the user, and the
            // greying out itself comes from LicensedCommandAvailability.
            if (!LicenseValidator.IsLicenseValid())
            {
                try
                {
                    TaskDialog.Show(TabName,
                        "BimSwift n'est pas encore activé.\n\nLes outils apparaissent grisés dans le ruban tant qu'une licence n'est pas installée. Clique sur le bouton \"Licence\" dans l'onglet BimSwift pour l'activer.");
                }
                catch
                {
                    // Revit may not be fully ready to show a dialog during startup.
                }
            }

            // Startup reports success even without a license, so the add-in stays loaded and the
            // license button remains reachable.
            return Result.Succeeded;
        }

        private static void RegisterProjectColorPane(UIControlledApplication application)
        {
            // The id is kept in shared static state because the ViewActivated handler below needs
            // it to look the pane up again through UIApplication.
            ProjectColorState.PaneId = new DockablePaneId(new Guid("E1A2B3C4-5D6E-4F70-8899-AABBCCDDEEFF"));

            // One pane instance is created here and handed to the provider that Revit uses to
            // build the pane's content.
            var provider = new UI.ProjectColorPaneProvider(new UI.ProjectColorPane());
            application.RegisterDockablePane(ProjectColorState.PaneId, "Projets ouverts", provider);

            // The Revit Application object only becomes available once initialization has
            // finished; the cast leaves RevitApp null if the sender is of another type.
            application.ControlledApplication.ApplicationInitialized += (s, e) =>
            {
                ProjectColorState.RevitApp = s as Autodesk.Revit.ApplicationServices.Application;
                ProjectColorState.RaiseChanged();
            };

            // Opening and closing a document both change the set of open projects, so both
            // handlers notify listeners and drop the overlay cache.
            application.ControlledApplication.DocumentOpened += (s, e) =>
            {
                ProjectColorState.RaiseChanged();
                TabOverlayManager.InvalidateCache();
            };
            application.ControlledApplication.DocumentClosing += (s, e) =>
            {
                ProjectColorState.RaiseChanged();
                TabOverlayManager.InvalidateCache();
            };
            // The order matters: the active title is stored before RaiseChanged so listeners read
            // the new value, and the cache is invalidated before Refresh is called.
            application.ViewActivated += (s, e) =>
            {
                // When the event carries no document, the stored title becomes null.
                ProjectColorState.ActiveDocumentTitle = e.Document?.Title;
                ProjectColorState.RaiseChanged();
                TabOverlayManager.InvalidateCache();
                TabOverlayManager.Refresh();
                // Any failure while looking up the pane or switching the overlay is swallowed, so
                // activating a view never ends in an error from this handler.
                try
                {
                    if (s is UIApplication uiApp)
                    {
                        DockablePane pane = uiApp.GetDockablePane(ProjectColorState.PaneId);
                        // SetEnabled is only called when the pane's visibility and the overlay
                        // state disagree. For example, if the pane is shown while IsEnabled is
                        // false, the overlay is enabled with the main window handle; if both are
                        // already true, nothing is called.
                        if (pane != null && pane.IsShown() != TabOverlayManager.IsEnabled)
                        {
                            TabOverlayManager.SetEnabled(pane.IsShown(), uiApp.MainWindowHandle);
                        }
                    }
                }
                catch { }
            };
        }

        /// <summary>
        /// Nothing is released on shutdown, and the event handlers attached in
        /// RegisterProjectColorPane are not detached.
        /// </summary>
        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }

        /// <summary>
        /// Charge {iconBaseName}_32.png, {iconBaseName}_16.png et tooltip_{iconBaseName}.png
        /// depuis les ressources incorporées préfixées par "ScanToTopo.Resources.".
        /// Sans ce fichier, le bouton garde son texte au lieu de planter.
        /// </summary>
        private static void AddButton(RibbonPanel panel, string assemblyPath, string internalName, string text, Type commandType, string tooltip, string longDescription, string iconBaseName, bool requireLicense = true)
        {
            // Revit locates the command class by this full type name inside assemblyPath, so
            // renaming or moving a command type changes the string stored here.
            var data = new PushButtonData(internalName, text, assemblyPath, commandType.FullName)
            {
                ToolTip = tooltip,
                LongDescription = longDescription
            };

            // Revit instantiates the availability class by its full name and asks it whether the
            // button should be enabled.
            if (requireLicense)
                data.AvailabilityClassName = typeof(LicensedCommandAvailability).FullName;

            // AddItem returns a general RibbonItem; if it is not a PushButton, the images and help
            // are skipped and the button keeps its text.
            if (!(panel.AddItem(data) is PushButton button))
                return;

            // Each image is set in its own try block, so a failure on one size does not stop the
            // others from being applied.
            try
            {
                button.LargeImage = LoadIcon($"ScanToTopo.Resources.{iconBaseName}_32.png");
            }
            catch { /* icône absente : on garde le texte */ }

            try
            {
                button.Image = LoadIcon($"ScanToTopo.Resources.{iconBaseName}_16.png");
            }
            catch { }

            try
            {
                button.ToolTipImage = LoadIcon($"ScanToTopo.Resources.tooltip_{iconBaseName}.png");
            }
            catch { }

            try
            {
                // Every button points to the same contextual help page, and a failure to set it is
                // ignored.
                button.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, "https://docs.example/bimswift/"));
            }
            catch { }
        }

        private static System.Windows.Media.Imaging.BitmapImage LoadIcon(string resourceName)
        {
            // The stream is disposed when the method returns, which is why CacheOption is OnLoad:
            // it makes EndInit read the whole image into memory while the stream is still open.
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            // No embedded resource of that name gives a null stream, and the caller then assigns
            // null to the image property.
            if (stream == null)
                return null;

            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            image.StreamSource = stream;
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.EndInit();
            // Freezing makes the bitmap immutable, so it can be used from threads other than the
            // one that created it.
            image.Freeze();
            return image;
        }
    }

    /// <summary>
    /// Keeps every BimSwift button greyed out until a valid license is installed.
    /// </summary>
    public class LicensedCommandAvailability : IExternalCommandAvailability
    {
        /// <summary>
        /// Revit calls this when it refreshes button states, so licensed buttons follow the current
        /// result of IsLicenseValid without the ribbon being rebuilt.
        /// </summary>
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
            => LicenseValidator.IsLicenseValid();
    }
}
