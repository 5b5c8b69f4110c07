using System.Collections.ObjectModel;
using Avalonia.Controls;
using Cynovik.RemoteManager.Localization;
using Cynovik.RemoteManager.Services;

namespace Cynovik.RemoteManager.Views;

/// <summary>
/// Page Admin : outils d'administration centralisés dans un rail dédié
/// (à droite du formulaire d'ajout). Chaque outil a son propre container.
/// Exposé uniquement aux Admins via l'entrée du header (IsAdmin).
/// </summary>
public partial class AdminPage : UserControl
{
    /// <summary>
    /// Sections du rail d'outils. Les conteneurs (cartes) s'affichent
    /// directement dans le panneau de droite ; le conteneur actif
    /// (<see cref="CurrentSection"/>) est affiché seul.
    /// </summary>
    public ObservableCollection<AdminSection> Sections { get; } =
    [
        new AdminSection(LanguageManager.T("Page_Admin_VC"), "🏢",
            new VcManagementPage(),
            LanguageManager.T("Page_Admin_VC_Hint")),
        new AdminSection(LanguageManager.T("Page_Admin_PARAMS"), "🔑",
            new ParamsManagementPage(),
            LanguageManager.T("Page_Admin_PARAMS_Hint")),
    ];
}
