/*
 * Looks up user-interface text by key for three cultures, pt-BR, en-US and es-ES, and returns a
 * caller-supplied fallback when no text is found. Each culture's catalog is built once, in the
 * static initializer, by merging several smaller key/value groups through With. A key repeated
 * across those groups makes that merge throw, so the type cannot initialize. At lookup time Get
 * rewrites one key alias and maps the instance's Culture onto one of the three catalog names
 * through ResolveCultureName. It then asks FSUiCatalog first and reads the merged static catalog
 * only after that. The only per-instance state is the chosen culture, and every instance shares
 * the catalogs, which do not change after initialization.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MIVEMEX.Core.Localization;

/// <summary>
/// Implements IFSLocalizer. An instance holds only which culture to read, while all built-in text
/// lives in the static Catalogs table.
/// </summary>
public sealed class FSLocalizer : IFSLocalizer
{
    /// <summary>
    /// Maps a culture name to its merged catalog, using OrdinalIgnoreCase, so "en-us" finds the
    /// same entry as "en-US". Each entry nests nine With calls. The innermost merges the base
    /// Catalog with FileManagerCatalog, and each enclosing With adds one more group, ending with
    /// GridOperationCatalog. Every group gets the same exact culture name, which matters because
    /// the builders pick their language by matching that name. With rejects duplicates rather than
    /// overriding them, so a new key must not already exist in another group of the same culture,
    /// or the static initializer throws.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Catalogs =
        new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["pt-BR"] = With(With(With(With(With(With(With(With(With(
                Catalog("Campo obrigatório.", "Fechar", "R$", "Ligado", "Desligado", "Nenhum dado para exibir.", "Item", "Série", "Válido.",
                    "Selecione pelo menos uma opção.", "Selecione pelo menos {0} opções.", "Dependências carregadas.", "Dependências ausentes",
                    "Nenhum arquivo disponível."),
                FileManagerCatalog("pt-BR")),
                KanbanCatalog("pt-BR")),
                LoadingCatalog("pt-BR")),
                LoginCatalog("pt-BR")),
                MenuCatalog("pt-BR")),
                PermissionCatalog("pt-BR")),
                new Dictionary<string, string>
                {
                    ["grid.boolean_true"] = "Sim",
                    ["grid.clear_choice"] = "Limpar seleção",
                    ["grid.move_left"] = "Mover para a esquerda",
                    ["grid.move_right"] = "Mover para a direita",
                    ["grid.invalid_field"] = "Valor obrigatório ou fora dos limites permitidos.",
                    ["grid.file_missing"] = "Arquivo não disponível.",
                    ["grid.boolean_false"] = "Não",
                }),
                AccessibilityCatalog("pt-BR")),
                GridOperationCatalog("pt-BR")),
            ["en-US"] = With(With(With(With(With(With(With(With(With(
                Catalog("Required field.", "Close", "$", "On", "Off", "No data to display.", "Item", "Series", "Valid.",
                    "Select at least one option.", "Select at least {0} options.", "Dependencies loaded.", "Missing dependencies",
                    "No files available."),
                FileManagerCatalog("en-US")),
                KanbanCatalog("en-US")),
                LoadingCatalog("en-US")),
                LoginCatalog("en-US")),
                MenuCatalog("en-US")),
                PermissionCatalog("en-US")),
                new Dictionary<string, string>
                {
                    ["grid.boolean_true"] = "Yes",
                    ["grid.clear_choice"] = "Clear selection",
                    ["grid.move_left"] = "Move left",
                    ["grid.move_right"] = "Move right",
                    ["grid.invalid_field"] = "Value is required or outside the permitted limits.",
                    ["grid.file_missing"] = "File unavailable.",
                    ["grid.boolean_false"] = "No",
                }),
                AccessibilityCatalog("en-US")),
                GridOperationCatalog("en-US")),
            ["es-ES"] = With(With(With(With(With(With(With(With(With(
                Catalog("Campo obligatorio.", "Cerrar", "€", "Activado", "Desactivado", "No hay datos para mostrar.", "Elemento", "Serie", "Válido.",
                    "Seleccione al menos una opción.", "Seleccione al menos {0} opciones.", "Dependencias cargadas.", "Faltan dependencias",
                    "No hay archivos disponibles."),
                FileManagerCatalog("es-ES")),
                KanbanCatalog("es-ES")),
                LoadingCatalog("es-ES")),
                LoginCatalog("es-ES")),
                MenuCatalog("es-ES")),
                PermissionCatalog("es-ES")),
                new Dictionary<string, string>
                {
                    ["grid.boolean_true"] = "Sí",
                    ["grid.clear_choice"] = "Limpiar selección",
                    ["grid.move_left"] = "Mover a la izquierda",
                    ["grid.move_right"] = "Mover a la derecha",
                    ["grid.invalid_field"] = "Valor obligatorio o fuera de los límites permitidos.",
                    ["grid.file_missing"] = "Archivo no disponible.",
                    ["grid.boolean_false"] = "No",
                }),
                AccessibilityCatalog("es-ES")),
                GridOperationCatalog("es-ES")),
        };

    /// <summary>
    /// Captured from the thread's current UI culture when the instance is created. Later
    /// assignments to CurrentUICulture do not reach an existing instance.
    /// </summary>
    private CultureInfo _culture = CultureInfo.CurrentUICulture;

    /// <summary>
    /// Decides which catalog Get reads. The value need not be one of the three catalog cultures,
    /// because ResolveCultureName maps any culture onto one of them on every lookup.
    /// </summary>
    public CultureInfo Culture
    {
        get => _culture;
        // Rejecting null here keeps ResolveCultureName, which reads Name and
        // TwoLetterISOLanguageName without a check, from failing on a null culture.
        set => _culture = value ?? throw new ArgumentNullException(nameof(value));
    }

    /// <summary>
    /// Uses the key as its own fallback, so a missing entry shows the raw key; for example,
    /// this["nope.key"] returns "nope.key".
    /// </summary>
    public string this[string key] => Get(key, key);

    /// <summary>
    /// Resolution runs in this order: alias rewrite, culture resolution, FSUiCatalog, the static
    /// catalog, then the fallback, which is returned unchanged. Get does not format the text it
    /// returns. Entries such as "{0} files selected" keep their placeholders, and callers must
    /// supply the arguments.
    /// </summary>
    public string Get(string key, string fallback)
    {
        // Null, empty or whitespace-only keys throw before any lookup, so the fallback never
        // covers them.
        ArgumentException.ThrowIfNullOrWhiteSpace(key, nameof(key));

        // Treats "common.currency_symbol" as another name for the stored key
        // "common.currencySymbol". The == test is case-sensitive, so "COMMON.CURRENCY_SYMBOL" is
        // not rewritten and finds no entry in the static catalogs.
        if (key == "common.currency_symbol")
        {
            key = "common.currencySymbol";
        }

        // Always yields one of the three keys of Catalogs, so the indexer on Catalogs in the last
        // line cannot throw KeyNotFoundException.
        var cultureName = ResolveCultureName(Culture);
        // Text found by FSUiCatalog wins. The static catalogs below are read only when it reports
        // no entry for this culture name and key.
        if (FSUiCatalog.TryGet(cultureName, key, out var uiText))
        {
            return uiText;
        }

        // Key matching is case-insensitive here because With builds every merged catalog with
        // OrdinalIgnoreCase. For example, "Common.Close" under en-US returns "Close".
        return Catalogs[cultureName].TryGetValue(key, out var text) ? text : fallback;
    }

    /// <summary>
    /// Tries the full culture name first, without regard to letter case, and then the language
    /// alone. en-GB has language "en" and resolves to en-US, and es-MX resolves to es-ES. Any other
    /// language, such as fr-FR, resolves to pt-BR. pt-PT is not a catalog key and "pt" is not
    /// listed in the switch, so it reaches pt-BR through the default arm too.
    /// </summary>
    private static string ResolveCultureName(CultureInfo culture)
    {
        if (Catalogs.ContainsKey(culture.Name))
        {
            return culture.Name;
        }

        // The invariant culture has an empty Name and a language code that is neither "en" nor
        // "es", so it also falls to pt-BR.
        return culture.TwoLetterISOLanguageName switch
        {
            "en" => "en-US",
            "es" => "es-ES",
            _ => "pt-BR",
        };
    }

    /// <summary>
    /// Picks one of three translations by exact culture name. Only "en-US" and "es-ES" match, so
    /// every other string, including a differently cased "en-us", gets the Portuguese text. Within
    /// this class it is reached only through PermissionCatalog, with the exact literals used in
    /// Catalogs.
    /// </summary>
    private static string Text(string culture, string english, string spanish, string portuguese) => culture switch
    {
        "en-US" => english,
        "es-ES" => spanish,
        _ => portuguese,
    };

    /// <summary>
    /// Merges two groups into a new case-insensitive dictionary and leaves both inputs untouched.
    /// Concat keeps the entries of both sides, so a key present in both, even differing only in
    /// letter case, makes ToDictionary throw ArgumentException instead of letting additions
    /// override baseline. The merge also makes groups built with the default case-sensitive
    /// comparer, such as GridOperationCatalog's, case-insensitive in the result.
    /// </summary>
    private static IReadOnlyDictionary<string, string> With(IReadOnlyDictionary<string, string> baseline, IReadOnlyDictionary<string, string> additions)
    {
        return baseline
            .Concat(additions)
            .ToDictionary(item => item.Key, item => item.Value, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds the base group from fourteen positional strings, so the argument order at each call
    /// in Catalogs must match this parameter list. Swapping two arguments silently swaps their
    /// texts. "common.total" is fixed to "Total" for every culture. checkboxRequiredMany is stored
    /// as a template whose {0} is the required count.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Catalog(
        string required, string close, string currency, string on, string off,
        string chartNoData, string chartItem, string chartSeries, string valid,
        string checkboxRequiredOne, string checkboxRequiredMany,
        string dependencyOk, string dependencyMissing, string fileListEmpty)
    {
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["common.required"] = required,
            ["common.close"] = close,
            ["common.currencySymbol"] = currency,
            ["common.on"] = on,
            ["common.off"] = off,
            ["common.total"] = "Total",
            ["chart.no_data"] = chartNoData,
            ["chart.item"] = chartItem,
            ["chart.series"] = chartSeries,
            ["common.valid"] = valid,
            ["checkboxlist.required_one"] = checkboxRequiredOne,
            ["checkboxlist.required_many"] = checkboxRequiredMany,
            ["dependency.ok"] = dependencyOk,
            ["dependency.missing"] = dependencyMissing,
            ["filelist.empty"] = fileListEmpty,
        };
    }

    /// <summary>
    /// Builds the grid operation messages. "pt-BR" and "en-US" are matched by name, and every other
    /// culture name gets the Spanish set. Most other builders here default to Portuguese instead.
    /// grid.operation_partial carries two placeholders: {0} for confirmed and {1} for pending
    /// operations.
    /// </summary>
    private static IReadOnlyDictionary<string, string> GridOperationCatalog(string culture)
    {
        return culture switch
        {
            "pt-BR" => new Dictionary<string, string>
            {
                ["grid.operations"] = "Operações da Grid",
                ["grid.operation_inserted"] = "Registro incluído.",
                ["grid.operation_updated"] = "Alterações salvas.",
                ["grid.operation_deleted"] = "Registro(s) excluído(s).",
                ["grid.operation_cancelled"] = "Operação cancelada.",
                ["grid.operation_failed"] = "Não foi possível concluir a operação.",
                ["grid.operation_partial"] = "{0} operação(ões) confirmada(s); {1} pendente(s).",
                ["grid.refresh_failed"] = "Operação confirmada; não foi possível atualizar a lista.",
                ["grid.refresh_retry"] = "Atualizar lista",
                ["grid.operation_notification_failed"] = "Operação confirmada; houve falha em uma notificação posterior.",
            },
            "en-US" => new Dictionary<string, string>
            {
                ["grid.operations"] = "Grid operations",
                ["grid.operation_inserted"] = "Record created.",
                ["grid.operation_updated"] = "Changes saved.",
                ["grid.operation_deleted"] = "Record(s) deleted.",
                ["grid.operation_cancelled"] = "Operation cancelled.",
                ["grid.operation_failed"] = "Unable to complete the operation.",
                ["grid.operation_partial"] = "{0} operation(s) confirmed; {1} pending.",
                ["grid.refresh_failed"] = "Operation confirmed; unable to refresh the list.",
                ["grid.refresh_retry"] = "Refresh list",
                ["grid.operation_notification_failed"] = "Operation confirmed; a subsequent notification failed.",
            },
            _ => new Dictionary<string, string>
            {
                ["grid.operations"] = "Operaciones de la tabla",
                ["grid.operation_inserted"] = "Registro creado.",
                ["grid.operation_updated"] = "Cambios guardados.",
                ["grid.operation_deleted"] = "Registro(s) eliminado(s).",
                ["grid.operation_cancelled"] = "Operación cancelada.",
                ["grid.operation_failed"] = "No se pudo completar la operación.",
                ["grid.operation_partial"] = "{0} operación(es) confirmada(s); {1} pendiente(s).",
                ["grid.refresh_failed"] = "Operación confirmada; no se pudo actualizar la lista.",
                ["grid.refresh_retry"] = "Actualizar lista",
                ["grid.operation_notification_failed"] = "Operación confirmada; falló una notificación posterior.",
            },
        };
    }

    /// <summary>
    /// Follows the same rule as GridOperationCatalog: pt-BR and en-US by name, Spanish for anything
    /// else. The keys mix naming styles (font-dec, highContrast, read-selection), and lookups must
    /// spell them exactly, apart from letter case. The hint only describes the Alt+A and Alt+R
    /// shortcuts, and nothing here binds keys.
    /// </summary>
    private static IReadOnlyDictionary<string, string> AccessibilityCatalog(string culture)
    {
        return culture switch
        {
            "pt-BR" => new Dictionary<string, string>
            {
                ["accessibility.title"] = "Acessibilidade",
                ["accessibility.skip"] = "Pular para o conteúdo",
                ["accessibility.close"] = "Fechar",
                ["accessibility.hint"] = "Atalho: Alt+A abre este painel; Alt+R inicia a leitura.",
                ["accessibility.font-dec"] = "Diminuir fonte",
                ["accessibility.font-inc"] = "Aumentar fonte",
                ["accessibility.highContrast"] = "Alto contraste",
                ["accessibility.darkContrast"] = "Contraste escuro",
                ["accessibility.grayscale"] = "Escala de cinza",
                ["accessibility.underlineLinks"] = "Sublinhar links",
                ["accessibility.readableFont"] = "Fonte legível",
                ["accessibility.dyslexiaFont"] = "Fonte para dislexia",
                ["accessibility.textSpacing"] = "Espaçamento do texto",
                ["accessibility.lineHeight"] = "Altura da linha",
                ["accessibility.pauseMotion"] = "Pausar animações",
                ["accessibility.focusHighlight"] = "Realçar foco",
                ["accessibility.largeCursor"] = "Cursor grande",
                ["accessibility.readingGuide"] = "Guia de leitura",
                ["accessibility.readingMask"] = "Máscara de leitura",
                ["accessibility.read-selection"] = "Ler texto",
                ["accessibility.reset"] = "Reiniciar ajustes",
            },
            "en-US" => new Dictionary<string, string>
            {
                ["accessibility.title"] = "Accessibility",
                ["accessibility.skip"] = "Skip to content",
                ["accessibility.close"] = "Close",
                ["accessibility.hint"] = "Shortcut: Alt+A opens this panel; Alt+R starts reading.",
                ["accessibility.font-dec"] = "Decrease font",
                ["accessibility.font-inc"] = "Increase font",
                ["accessibility.highContrast"] = "High contrast",
                ["accessibility.darkContrast"] = "Dark contrast",
                ["accessibility.grayscale"] = "Grayscale",
                ["accessibility.underlineLinks"] = "Underline links",
                ["accessibility.readableFont"] = "Readable font",
                ["accessibility.dyslexiaFont"] = "Dyslexia font",
                ["accessibility.textSpacing"] = "Text spacing",
                ["accessibility.lineHeight"] = "Line height",
                ["accessibility.pauseMotion"] = "Pause animations",
                ["accessibility.focusHighlight"] = "Highlight focus",
                ["accessibility.largeCursor"] = "Large cursor",
                ["accessibility.readingGuide"] = "Reading guide",
                ["accessibility.readingMask"] = "Reading mask",
                ["accessibility.read-selection"] = "Read text",
                ["accessibility.reset"] = "Reset settings",
            },
            _ => new Dictionary<string, string>
            {
                ["accessibility.title"] = "Accesibilidad",
                ["accessibility.skip"] = "Saltar al contenido",
                ["accessibility.close"] = "Cerrar",
                ["accessibility.hint"] = "Atajo: Alt+A abre este panel; Alt+R inicia la lectura.",
                ["accessibility.font-dec"] = "Reducir fuente",
                ["accessibility.font-inc"] = "Aumentar fuente",
                ["accessibility.highContrast"] = "Alto contraste",
                ["accessibility.darkContrast"] = "Contraste oscuro",
                ["accessibility.grayscale"] = "Escala de grises",
                ["accessibility.underlineLinks"] = "Subrayar enlaces",
                ["accessibility.readableFont"] = "Fuente legible",
                ["accessibility.dyslexiaFont"] = "Fuente para dislexia",
                ["accessibility.textSpacing"] = "Espaciado del texto",
                ["accessibility.lineHeight"] = "Altura de línea",
                ["accessibility.pauseMotion"] = "Pausar animaciones",
                ["accessibility.focusHighlight"] = "Resaltar foco",
                ["accessibility.largeCursor"] = "Cursor grande",
                ["accessibility.readingGuide"] = "Guía de lectura",
                ["accessibility.readingMask"] = "Máscara de lectura",
                ["accessibility.read-selection"] = "Leer texto",
                ["accessibility.reset"] = "Restablecer ajustes",
            },
        };
    }

    /// <summary>
    /// The default arm is Portuguese, so pt-BR reaches it through "_" rather than by name. Each arm
    /// passes twenty-five strings positionally to FileManagerValues, in the order of its parameter
    /// list.
    /// </summary>
    private static IReadOnlyDictionary<string, string> FileManagerCatalog(string culture)
    {
        return culture switch
        {
            "en-US" => FileManagerValues("New folder", "Upload folder", "Drag files here to upload", "Search files", "Search",
                "Search includes subfolders.", "Folders", "Name", "Size", "Modified", "No items.", "Unable to list files.", "Rename",
                "Delete", "Folder name", "Unable to create folder.", "Unable to rename item.", "Folder must be empty before deletion.",
                "File extension is not allowed.", "Unable to upload file.", "Create", "Cancel", "Clear", "Actions", "Loading..."),
            "es-ES" => FileManagerValues("Nueva carpeta", "Subir carpeta", "Arrastre archivos aquí para subirlos", "Buscar archivos", "Buscar",
                "La búsqueda incluye subcarpetas.", "Carpetas", "Nombre", "Tamaño", "Modificado", "No hay elementos.",
                "No fue posible listar los archivos.", "Renombrar", "Eliminar", "Nombre de la carpeta", "No fue posible crear la carpeta.",
                "No fue posible renombrar el elemento.", "La carpeta debe estar vacía antes de eliminarla.",
                "La extensión del archivo no está permitida.", "No fue posible subir el archivo.", "Crear", "Cancelar", "Limpiar",
                "Acciones", "Cargando..."),
            _ => FileManagerValues("Nova pasta", "Enviar pasta", "Arraste arquivos para enviar", "Pesquisar arquivos", "Pesquisar",
                "A pesquisa inclui as subpastas.", "Pastas", "Nome", "Tamanho", "Modificado", "Nenhum item.",
                "Não foi possível listar os arquivos.", "Renomear", "Excluir", "Nome da pasta", "Não foi possível criar a pasta.",
                "Não foi possível renomear o item.", "A pasta precisa estar vazia para ser excluída.", "Extensão não permitida.",
                "Não foi possível enviar o arquivo.", "Criar", "Cancelar", "Limpar", "Ações", "Carregando..."),
        };
    }

    /// <summary>
    /// Besides the filemanager.* keys, it supplies the shared common.create, common.cancel,
    /// common.clear, common.actions and common.loading entries. No other group for the same culture
    /// may define those keys.
    /// </summary>
    private static IReadOnlyDictionary<string, string> FileManagerValues(
        string newFolder, string uploadFolder, string dropFiles, string searchPlaceholder, string search, string searchHelp,
        string tree, string name, string size, string modified, string empty, string unavailable, string rename, string delete,
        string folderName, string mkdirFailed, string renameFailed, string deleteFailed, string extensionDenied, string uploadFailed,
        string create, string cancel, string clear, string actions, string loading)
    {
        // Gets no culture argument, so it infers the language from the value passed as delete.
        // "Delete" selects English, "Eliminar" selects Spanish, and any other value, such as
        // "Excluir", selects Portuguese. Changing the delete translation in FileManagerCatalog
        // therefore also changes the language of access_denied, confirm_delete and exists.
        string ByLanguage(string english, string spanish, string portuguese) => delete switch
        {
            "Delete" => english,
            "Eliminar" => spanish,
            _ => portuguese,
        };

        // Holds the twenty-five positional values plus the three ByLanguage texts, twenty-eight
        // entries in all.
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["filemanager.new_folder"] = newFolder,
            ["filemanager.upload_folder"] = uploadFolder,
            ["filemanager.drop_files"] = dropFiles,
            ["filemanager.search_placeholder"] = searchPlaceholder,
            ["filemanager.search"] = search,
            ["filemanager.search_help"] = searchHelp,
            ["filemanager.tree"] = tree,
            ["filemanager.name"] = name,
            ["filemanager.size"] = size,
            ["filemanager.modified"] = modified,
            ["filemanager.empty"] = empty,
            ["filemanager.unavailable"] = unavailable,
            ["filemanager.rename"] = rename,
            ["filemanager.access_denied"] = ByLanguage("Operation not authorized.", "Operación no autorizada.", "Operação não autorizada."),
            ["filemanager.confirm_delete"] = ByLanguage("Permanently delete this item?", "¿Eliminar este elemento permanentemente?", "Excluir permanentemente este item?"),
            ["filemanager.delete"] = delete,
            ["filemanager.exists"] = ByLanguage("An item with this name already exists.", "Ya existe un elemento con este nombre.", "Já existe um item com esse nome."),
            ["filemanager.folder_name"] = folderName,
            ["filemanager.mkdir_failed"] = mkdirFailed,
            ["filemanager.rename_failed"] = renameFailed,
            ["filemanager.delete_failed"] = deleteFailed,
            ["filemanager.extension_denied"] = extensionDenied,
            ["filemanager.upload_failed"] = uploadFailed,
            ["common.create"] = create,
            ["common.cancel"] = cancel,
            ["common.clear"] = clear,
            ["common.actions"] = actions,
            ["common.loading"] = loading,
        };
    }

    /// <summary>
    /// The default arm is Portuguese. The title "Kanban" is the same in all three cultures.
    /// </summary>
    private static IReadOnlyDictionary<string, string> KanbanCatalog(string culture)
    {
        return culture switch
        {
            "en-US" => KanbanValues("Kanban", "To do", "In progress", "Done", "Move", "Move to previous column", "Move up", "Move down", "Move to next column"),
            "es-ES" => KanbanValues("Kanban", "Por hacer", "En curso", "Finalizado", "Mover", "Mover a la columna anterior", "Mover arriba", "Mover abajo", "Mover a la columna siguiente"),
            _ => KanbanValues("Kanban", "A fazer", "Em andamento", "Concluído", "Mover", "Mover para a coluna anterior", "Mover para cima", "Mover para baixo", "Mover para a próxima coluna"),
        };
    }

    private static IReadOnlyDictionary<string, string> KanbanValues(string title, string todo, string doing, string done, string move, string previous, string up, string down, string next)
    {
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["kanban.title"] = title,
            ["kanban.todo"] = todo,
            ["kanban.doing"] = doing,
            ["kanban.done"] = done,
            ["kanban.move"] = move,
            ["kanban.previous_column"] = previous,
            ["kanban.move_up"] = up,
            ["kanban.move_down"] = down,
            ["kanban.next_column"] = next,
        };
    }

    /// <summary>
    /// Gives two loading texts per culture. These keys are distinct from common.loading, which
    /// FileManagerValues supplies, so both can live in one merged catalog.
    /// </summary>
    private static IReadOnlyDictionary<string, string> LoadingCatalog(string culture)
    {
        return culture switch
        {
            "en-US" => LoadingValues("Loading...", "Please wait a moment."),
            "es-ES" => LoadingValues("Cargando...", "Espere un momento."),
            _ => LoadingValues("Carregando...", "Aguarde um momento."),
        };
    }

    private static IReadOnlyDictionary<string, string> LoadingValues(string title, string subtitle)
    {
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["loading.title"] = title,
            ["loading.subtitle"] = subtitle,
        };
    }

    /// <summary>
    /// Builds the sign-in labels. The provider names stay untranslated in every culture, and only
    /// the surrounding phrase changes.
    /// </summary>
    private static IReadOnlyDictionary<string, string> LoginCatalog(string culture)
    {
        return culture switch
        {
            "en-US" => LoginValues("Sign in with", "Sign in with Google", "Sign in with Facebook", "Sign in with Microsoft"),
            "es-ES" => LoginValues("Iniciar sesión con", "Iniciar sesión con Google", "Iniciar sesión con Facebook", "Iniciar sesión con Microsoft"),
            _ => LoginValues("Entrar com", "Entrar com Google", "Entrar com Facebook", "Entrar com Microsoft"),
        };
    }

    private static IReadOnlyDictionary<string, string> LoginValues(string title, string google, string facebook, string microsoft)
    {
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["login.title"] = title,
            ["login.google"] = google,
            ["login.facebook"] = facebook,
            ["login.microsoft"] = microsoft,
        };
    }

    /// <summary>
    /// MenuValues writes the shared keys common.no_records, common.open, common.confirm and
    /// common.select_title, plus a multiselect key, besides the two menu.* keys.
    /// </summary>
    private static IReadOnlyDictionary<string, string> MenuCatalog(string culture)
    {
        return culture switch
        {
            "en-US" => MenuValues("Menu", "No items available.", "Expand/collapse", "Open", "Confirm", "Select one or more options",
                "Hold Ctrl or Command to select multiple items."),
            "es-ES" => MenuValues("Menú", "No hay elementos disponibles.", "Expandir/contraer", "Abrir", "Confirmar", "Seleccione una o más opciones",
                "Mantenga Ctrl o Command para seleccionar varios elementos."),
            _ => MenuValues("Menu", "Nenhum item disponível.", "Expandir/recolher", "Abrir", "Confirmar", "Selecione uma ou mais opções",
                "Mantenha Ctrl ou Command pressionado para selecionar vários itens."),
        };
    }

    private static IReadOnlyDictionary<string, string> MenuValues(string title, string empty, string toggle, string open, string confirm, string selectTitle, string multiHint)
    {
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["menu.title"] = title,
            ["common.no_records"] = empty,
            ["menu.toggle"] = toggle,
            ["common.open"] = open,
            ["common.confirm"] = confirm,
            ["common.select_title"] = selectTitle,
            ["multiselect.selection_hint"] = multiHint,
        };
    }

    /// <summary>
    /// Besides permission.denied, it gathers texts for many controls: QR code, switch, upload,
    /// select box, signature, tag box, toast, HTML editor, user and sign-out. The local T binds
    /// culture once, so each entry lists English, Spanish and Portuguese in that order. Text picks
    /// among them by exact name and defaults to Portuguese.
    /// </summary>
    private static IReadOnlyDictionary<string, string> PermissionCatalog(string culture)
    {
        string T(string english, string spanish, string portuguese) => Text(culture, english, spanish, portuguese);

        // qrcode.title is the only entry not routed through T, so it reads "QR Code" in every
        // culture. common.files_selected and common.invalid_date each expect one {0} argument from
        // the caller.
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["permission.denied"] = T("Access denied.", "Acceso denegado.", "Acesso não autorizado."),
            ["qrcode.title"] = "QR Code",
            ["qrcode.empty"] = T("Enter content to generate the QR Code.", "Ingrese contenido para generar el código QR.", "Informe um conteúdo para gerar o QR Code."),
            ["qrcode.load_error"] = T("Unable to load the QR Code.", "No fue posible cargar el código QR.", "Não foi possível carregar o QR Code."),
            ["switch.on"] = T("Yes", "Sí", "Sim"),
            ["switch.off"] = T("No", "No", "Nao"),
            ["common.choose_files"] = T("Choose files", "Seleccionar archivos", "Escolher arquivos"),
            ["common.files_selected"] = T("{0} files selected", "{0} archivos seleccionados", "{0} arquivos selecionados"),
            ["upload.network_error"] = T("Network error", "Error de red", "Erro de rede"),
            ["upload.error"] = T("Upload failed", "Error de carga", "Erro no envio"),
            ["upload.invalid_file"] = T("Invalid file", "Archivo no válido", "Arquivo inválido"),
            ["upload.cancelled"] = T("Upload cancelled", "Carga cancelada", "Upload cancelado"),
            ["common.choose_file"] = T("Choose file", "Seleccionar archivo", "Escolher arquivo"),
            ["common.no_file_chosen"] = T("No file chosen", "Ningún archivo seleccionado", "Nenhum arquivo escolhido"),
            ["common.invalid_date"] = T("Enter a valid date ({0}).", "Introduzca una fecha válida ({0}).", "Informe uma data válida ({0})."),
            ["common.select_file"] = T("Select a file.", "Seleccione un archivo.", "Selecione um arquivo."),
            ["common.select_placeholder"] = T("Select", "Seleccione", "Selecione"),
            ["selectbox.filter_placeholder"] = T("Filter options", "Filtrar opciones", "Filtrar opções"),
            ["selectbox.no_options"] = T("No options found.", "No se encontraron opciones.", "Nenhuma opção encontrada."),
            ["selectbox.remove"] = T("Remove", "Eliminar", "Remover"),
            ["signature.title"] = T("Signature", "Firma", "Assinatura"),
            ["signature.placeholder"] = T("Sign inside the area", "Firme dentro del área", "Assine dentro da área"),
            ["common.undo"] = T("Undo", "Deshacer", "Desfazer"),
            ["tagbox.placeholder"] = T("Add a tag", "Agregue una etiqueta", "Adicione uma tag"),
            ["tagbox.suggestions"] = T("Tag suggestions", "Sugerencias de etiquetas", "Sugestões de tags"),
            ["tagbox.create"] = T("Create tag", "Crear etiqueta", "Criar tag"),
            ["tagbox.searching"] = T("Searching...", "Buscando...", "Buscando..."),
            ["tagbox.search_failed"] = T("Unable to search suggestions.", "No fue posible buscar sugerencias.", "Não foi possível buscar sugestões."),
            ["toast.success"] = T("Success", "Éxito", "Sucesso"),
            ["toast.danger"] = T("Error", "Error", "Erro"),
            ["toast.warning"] = T("Warning", "Aviso", "Aviso"),
            ["toast.info"] = T("Information", "Información", "Informação"),
            ["toast.default_message"] = T("Operation completed.", "Operación completada.", "Operação concluída."),
            ["upload.drop_files"] = T("Drag files here to upload", "Arrastre archivos aquí para subirlos", "Arraste arquivos para enviar"),
            ["upload.context_unavailable"] = T("Upload context is unavailable or access was denied.", "Contexto de carga no disponible o acceso denegado.", "Contexto de upload indisponível ou acesso negado."),
            ["upload.persisted_unavailable"] = T("Some files are unavailable in this context.", "Algunos archivos no están disponibles en este contexto.", "Alguns arquivos não estão disponíveis neste contexto."),
            ["htmleditor.image_fallback"] = T("Storage unavailable; validated image inserted inline.", "Almacenamiento no disponible; imagen validada insertada en línea.", "Storage indisponível; imagem validada inserida como base64."),
            ["htmleditor.image_stored"] = T("Image uploaded to the server.", "Imagen enviada al servidor.", "Imagem enviada ao servidor."),
            ["htmleditor.image_inserted"] = T("Image inserted.", "Imagen insertada.", "Imagem inserida."),
            ["htmleditor.image_rejected"] = T("Image rejected or upload unavailable.", "Imagen rechazada o carga no disponible.", "Imagem rejeitada ou upload indisponível."),
            ["upload.saving"] = T("Saving files", "Guardando archivos", "Gravando arquivos"),
            ["upload.completed"] = T("Upload completed", "Carga completada", "Envio concluído"),
            ["upload.failed"] = T("Upload completed with errors", "Carga con errores", "Envio com erros"),
            ["upload.send"] = T("Upload", "Subir", "Enviar"),
            ["upload.select"] = T("Select and upload", "Seleccionar y subir", "Selecionar e enviar"),
            ["upload.progress"] = T("Upload in progress", "Carga en curso", "Upload em andamento"),
            ["upload.extension_denied"] = T("Extension not allowed", "Extension no permitida", "Extensao nao permitida"),
            ["upload.rejected"] = T("File rejected", "Archivo rechazado", "Arquivo rejeitado"),
            ["user.anonymous"] = T("User not authenticated", "Usuario no autenticado", "Usuario nao autenticado"),
            ["common.logout"] = T("Sign out", "Salir", "Sair"),
        };
    }
}
