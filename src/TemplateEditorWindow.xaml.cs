/*
 * Edits one print template in a window: the constructor clones it through a JSON round trip,
 * copies its files into a per-window temporary folder and points the clone's folder there, so
 * previews and image picks only touch that folder. ReadFields pushes the form fields into the
 * clone before each preview or save, while the three grids edit the clone's lists directly. Save
 * copies the work files into the template's own folder, or into a new uniquely named one, writes
 * modele.json and closes; delete and cancel only close. Every close tries to remove the work
 * folder, and the caller reads SavedId or DeleteRequested afterwards.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using NorlaZa.Borne.Camera;
using NorlaZa.Borne.Core;
using NorlaZa.Borne.Imaging;

namespace NorlaZa.Borne;

/// <summary>
/// Éditeur d'un tirage (modèle d'impression). Il travaille sur une copie du modèle, dans un dossier
/// de travail temporaire : rien n'est écrit dans le dossier des modèles avant « Enregistrer ».
/// </summary>
public partial class TemplateEditorWindow : Window
{
    /// <summary>
    /// The caller's template, used only for its folder, which OnSave writes back into; null for a
    /// new template.
    /// </summary>
    private readonly TemplateConfig? _template;
    private readonly TemplateConfig _copy;
    private readonly string _eventName;
    private readonly string? _eventDate;
    /// <summary>
    /// The GUID in "N" format (32 hex digits, no hyphens) gives each open editor its own folder, so
    /// two editors never share files.
    /// </summary>
    private readonly string _work = Path.Combine(Path.GetTempPath(), "editeur-tirage-" + Guid.NewGuid().ToString("N"));

    /// <summary>Identifiant (nom de dossier) du tirage enregistré, null si rien n'a été enregistré.</summary>
    public string? SavedId { get; private set; }

    /// <summary>L'opérateur a confirmé la suppression : l'appelant supprime le tirage.</summary>
    public bool DeleteRequested { get; private set; }

    /// <summary>
    /// A null template opens a blank one; eventName and eventDate are only passed on to the preview
    /// composition.
    /// </summary>
    public TemplateEditorWindow(TemplateConfig? template, string eventName, string? eventDate)
    {
        InitializeComponent();
        _template = template;
        _eventName = eventName;
        _eventDate = eventDate;
        Directory.CreateDirectory(_work);
        if (template != null)
        {
            // The serialize-then-deserialize round trip gives a separate copy, so grid edits never
            // reach the caller's object before saving; the copy holds only what Json.Options
            // serializes.
            _copy = JsonSerializer.Deserialize<TemplateConfig>(JsonSerializer.Serialize(template, Json.Options), Json.Options)!;
            if (Directory.Exists(template.Dossier))
                foreach (var file in Directory.GetFiles(template.Dossier))
                    File.Copy(file, Path.Combine(_work, Path.GetFileName(file)));
        }
        else
        {
            _copy = new TemplateConfig { Nom = "Nouveau tirage" };
            // A new template starts with one photo slot covering the whole default format.
            _copy.Photos.Add(new PhotoSlot { Largeur = _copy.Largeur, Hauteur = _copy.Hauteur });
            // A new template has nothing on disk to delete.
            DeleteButton.Visibility = Visibility.Collapsed;
        }
        // From here on the copy's folder is the work folder, so composition finds background,
        // frame and images among the copies; OnSave takes its target from _template instead.
        _copy.Dossier = _work;

        NameBox.Text = _copy.Nom;
        WidthBox.Text = _copy.Largeur.ToString();
        HeightBox.Text = _copy.Hauteur.ToString();
        (_copy.Bandelette ? TypeStrip : _copy.Panoramique ? TypePano : TypeStandard).IsChecked = true;
        ColorBox.Text = _copy.CouleurFond;
        FondName.Text = _copy.Fond ?? "aucune";
        CadreName.Text = _copy.Cadre ?? "aucun";
        PhotosGrid.ItemsSource = _copy.Photos;
        TextsGrid.ItemsSource = _copy.Textes;
        ImagesGrid.ItemsSource = _copy.Images;
        HotFolderBox.Text = _copy.DossierHotFolder ?? "";
        HotFolderDirectBox.IsChecked = _copy.HotFolderDirect;

        // The first preview uses the copy's values as loaded; later ones go through OnPreview,
        // which reads the fields first.
        Loaded += async (_, _) => await RenderPreviewAsync();
        Closed += (_, _) =>
        {
            // Closed fires for save, delete, cancel and the title bar alike; after a save the
            // files have already been copied, and a failed delete is only logged.
            try { Directory.Delete(_work, true); }
            catch (Exception ex) { Log.Warn("Dossier de travail de l'éditeur non supprimé : " + ex.Message); }
        };
    }

    /// <summary>Reporte les champs dans la copie ; false (avec un message) si le format est invalide.</summary>
    private bool ReadFields()
    {
        // Commits cell edits still in progress, so a value typed but not yet validated reaches the
        // bound objects before preview or save.
        foreach (var grid in new[] { PhotosGrid, TextsGrid, ImagesGrid }) grid.CommitEdit(DataGridEditingUnit.Row, true);
        // Input such as "abc", "0" or "-5" is rejected and the copy is left untouched.
        if (!int.TryParse(WidthBox.Text.Trim(), out var w) || !int.TryParse(HeightBox.Text.Trim(), out var h) || w <= 0 || h <= 0)
        {
            StatusText.Text = "Format invalide : largeur et hauteur en pixels.";
            return false;
        }
        // A blank name keeps the previous one.
        _copy.Nom = string.IsNullOrWhiteSpace(NameBox.Text) ? _copy.Nom : NameBox.Text.Trim();
        _copy.Largeur = w;
        _copy.Hauteur = h;
        _copy.Bandelette = TypeStrip.IsChecked == true;
        _copy.Panoramique = TypePano.IsChecked == true;
        _copy.CouleurFond = ColorBox.Text.Trim();
        // A blank hot folder is stored as null.
        _copy.DossierHotFolder = string.IsNullOrWhiteSpace(HotFolderBox.Text) ? null : HotFolderBox.Text.Trim();
        _copy.HotFolderDirect = HotFolderDirectBox.IsChecked == true;
        return true;
    }

    private async void OnPreview(object sender, RoutedEventArgs e)
    {
        if (ReadFields()) await RenderPreviewAsync();
    }

    /// <summary>Compose le tirage avec des photos de démonstration, comme les vignettes de la galerie.</summary>
    private async Task RenderPreviewAsync()
    {
        // One fixed file, overwritten by every preview.
        var file = Path.Combine(Paths.Root, "vignettes", "editeur-apercu.jpg");
        try
        {
            await Task.Run(() =>
            {
                // One sample frame per photo slot, and at least one even with no slots; the third
                // argument grows by 2.7 per frame (2.7, 5.4, 8.1…), so the frames differ.
                var sample = Enumerable.Range(1, Math.Max(1, _copy.Photos.Count)).Select(i => SimulatedCamera.Render(900, 600, i * 2.7)).ToList();
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                Compositor.Compose(_copy, sample, false, file, null, null, "bas_droite", _eventName, _eventDate);
            });
            // The window may have closed while the composition ran in the background.
            if (IsLoaded) PreviewImage.Source = MainWindow.LoadBitmapFile(file, 900);
        }
        catch (Exception ex)
        {
            // Errors go to the log and the status line, with no dialog.
            Log.Warn("Aperçu du tirage impossible : " + ex.Message);
            StatusText.Text = "Aperçu impossible : " + ex.Message;
        }
    }

    /// <summary>Copie une image choisie dans le dossier de travail ; null si l'opérateur annule.</summary>
    private string? PickImage()
    {
        var dialog = new OpenFileDialog { Filter = "Images (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png" };
        if (dialog.ShowDialog(this) != true) return null;
        var name = Path.GetFileName(dialog.FileName);
        // Overwrite is on: picking another file with the same name replaces the earlier copy for
        // every layer or image that names it.
        File.Copy(dialog.FileName, Path.Combine(_work, name), true);
        return name;
    }

    private void OnPickLayer(object sender, RoutedEventArgs e)
    {
        if (PickImage() is not { } name) return;
        // Any tag other than "Fond" means the frame layer.
        if ((string)((Button)sender).Tag == "Fond") FondName.Text = _copy.Fond = name;
        else CadreName.Text = _copy.Cadre = name;
    }

    private void OnRemoveLayer(object sender, RoutedEventArgs e)
    {
        if ((string)((Button)sender).Tag == "Fond") { _copy.Fond = null; FondName.Text = "aucune"; }
        else { _copy.Cadre = null; CadreName.Text = "aucun"; }
    }

    private void OnAddImage(object sender, RoutedEventArgs e)
    {
        if (PickImage() is not { } name) return;
        // Posée à 400 px de large, dans les proportions de l'image.
        var frame = BitmapFrame.Create(new Uri(Path.Combine(_work, name)), BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
        // Example: a 1200×800 image gets Hauteur = 400 × 800 / 1200 = 266 with integer division;
        // Math.Max keeps a zero width from dividing by zero.
        _copy.Images.Add(new TemplateImage { Fichier = name, Largeur = 400, Hauteur = 400 * frame.PixelHeight / Math.Max(1, frame.PixelWidth) });
        ImagesGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // Re-reads the collection so the added row shows in the grid.
        ImagesGrid.Items.Refresh();
    }

    private void OnPickHotFolder(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Dossier d'impression de ce tirage" };
        if (dialog.ShowDialog(this) == true) HotFolderBox.Text = dialog.FolderName;
    }

    /// <summary>Écrit le tirage dans son dossier (un nouveau dossier pour un nouveau tirage), puis ferme.</summary>
    private void OnSave(object sender, RoutedEventArgs e)
    {
        if (!ReadFields()) return;
        try
        {
            // An existing template saves back into its own folder; a new one, or one with an empty
            // folder, gets a folder from its name's slug.
            var folder = _template?.Dossier;
            if (string.IsNullOrEmpty(folder))
            {
                var id = SessionStore.Slug(_copy.Nom);
                folder = Path.Combine(Paths.TemplatesDir, id);
                var suffix = 2;
                while (Directory.Exists(folder)) folder = Path.Combine(Paths.TemplatesDir, $"{id}-{suffix++}");
            }
            Directory.CreateDirectory(folder);
            // The work folder's modele.json is skipped because the file is written fresh from
            // _copy just below; copying only adds or replaces, so files already in the target
            // folder stay.
            foreach (var file in Directory.GetFiles(_work).Where(f => Path.GetFileName(f) != "modele.json"))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
            Json.Save(Path.Combine(folder, "modele.json"), _copy);
            // The folder name, e.g. "mariage-2".
            SavedId = Path.GetFileName(folder);
            Log.Info($"Modèle « {_copy.Nom} » enregistré ({SavedId}).");
            Close();
        }
        catch (Exception ex)
        {
            Log.Error("Enregistrement du modèle impossible", ex);
            // The window stays open so the operator can try again.
            MessageBox.Show(this, "Enregistrement impossible : " + ex.Message, "Éditeur de tirage");
        }
    }

    private void OnDelete(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, $"Supprimer le tirage « {_copy.Nom} » ?", "Éditeur de tirage",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // The window deletes nothing itself; the caller acts on DeleteRequested after the close.
        DeleteRequested = true;
        Close();
    }

    /// <summary>
    /// SavedId stays null, and the Closed handler removes the work folder.
    /// </summary>
    private void OnCancel(object sender, RoutedEventArgs e) => Close();
}
