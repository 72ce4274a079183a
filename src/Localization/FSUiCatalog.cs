/*
 * Holds the built-in interface texts for pt-BR, en-US and es-ES as pipe-separated rows, and
 * indexes them into a dictionary per culture when the type initialises. A Picker row starts with a
 * key, stored as "picker." plus the key. A BuiltIn row starts with the pt-BR literal, which is its
 * own key. TryGet serves the picker texts by exact culture name. TranslateBuiltIn maps a
 * Portuguese literal into the user's language.
 */
using System.Globalization;

namespace MIVEMEX.Core.Localization;

/// <summary>Built-in interface texts: the date picker keys and the Portuguese literals that the components pass to UI().</summary>
internal static class FSUiCatalog
{
    // pt-BR | en-US | es-ES
    private static readonly string[] Picker =
    [
        "today|Hoje|Today|Hoy",
        "clear|Limpar|Clear|Borrar",
        "close|Fechar|Close|Cerrar",
        "selectMonth|Selecionar mês|Select month|Seleccionar mes",
        "previousMonth|Mês anterior|Previous month|Mes anterior",
        "nextMonth|Próximo mês|Next month|Mes siguiente",
        "selectYear|Selecionar ano|Select year|Seleccionar año",
        "previousYear|Ano anterior|Previous year|Año anterior",
        "nextYear|Próximo ano|Next year|Año siguiente",
        "selectDecade|Selecionar década|Select decade|Seleccionar década",
        "previousDecade|Década anterior|Previous decade|Década anterior",
        "nextDecade|Próxima década|Next decade|Década siguiente",
        "previousCentury|Século anterior|Previous century|Siglo anterior",
        "nextCentury|Próximo século|Next century|Siglo siguiente",
        "pickHour|Escolher hora|Pick hour|Elegir hora",
        "incrementHour|Aumentar hora|Increment hour|Aumentar hora",
        "decrementHour|Diminuir hora|Decrement hour|Disminuir hora",
        "pickMinute|Escolher minuto|Pick minute|Elegir minuto",
        "incrementMinute|Aumentar minuto|Increment minute|Aumentar minuto",
        "decrementMinute|Diminuir minuto|Decrement minute|Disminuir minuto",
        "pickSecond|Escolher segundo|Pick second|Elegir segundo",
        "incrementSecond|Aumentar segundo|Increment second|Aumentar segundo",
        "decrementSecond|Diminuir segundo|Decrement second|Disminuir segundo",
        "toggleMeridiem|Alternar AM/PM|Toggle AM/PM|Alternar AM/PM",
        "selectTime|Selecionar hora|Select time|Seleccionar hora",
        "selectDate|Selecionar data|Select date|Seleccionar fecha",
    ];

    // pt-BR literal | en-US | es-ES
    private static readonly string[] BuiltIn =
    [
        "Fechar|Close|Cerrar", "Salvar|Save|Guardar", "Cancelar|Cancel|Cancelar", "Excluir|Delete|Eliminar",
        "Editar|Edit|Editar", "Novo|New|Nuevo", "Novo registro|New record|Nuevo registro", "Editar registro|Edit record|Editar registro",
        "Anterior|Previous|Anterior", "Próximo|Next|Siguiente", "Concluir|Finish|Finalizar", "Etapa {0}|Step {0}|Paso {0}",
        "Assistente|Wizard|Asistente", "Ações|Actions|Acciones", "Nenhum registro encontrado.|No records found.|No se encontraron registros.",
        "Carregando...|Loading...|Cargando...", "Pesquisar|Search|Buscar", "Filtros|Filters|Filtros", "Filtrar {0}|Filter {0}|Filtrar {0}",
        "Exportar|Export|Exportar", "Colunas|Columns|Columnas", "Colunas visíveis|Visible columns|Columnas visibles",
        "Agrupar por|Group by|Agrupar por", "Sem agrupamento|No grouping|Sin agrupación", "Todos|All|Todos", "Selecione|Select|Seleccione",
        "Itens por página|Items per page|Elementos por página", "Página {0} de {1} ({2} itens)|Page {0} of {1} ({2} items)|Página {0} de {1} ({2} elementos)",
        "Paginação da grade|Grid pagination|Paginación de la tabla", "0 registro(s)|0 record(s)|0 registro(s)",
        "Não foi possível carregar os dados.|Unable to load the data.|No fue posible cargar los datos.",
        "Insira o texto para pesquisar...|Type text to search...|Escriba el texto para buscar...", "Buscar valores|Search values|Buscar valores",
        "Valores|Values|Valores", "vazio|empty|vacío", "Data inicial de {0}|Start date of {0}|Fecha inicial de {0}",
        "Data final de {0}|End date of {0}|Fecha final de {0}", "Exibição|Display|Visualización", "Exibir|Show|Mostrar",
        "Upload|Upload|Subir", "Limite máximo atingido.|Maximum limit reached.|Límite máximo alcanzado.",
        "{0} caractere(s)|{0} character(s)|{0} carácter(es)", "Digite ou cole o conteúdo...|Type or paste the content...|Escriba o pegue el contenido...",
        "Estilos|Styles|Estilos", "Estilo do texto|Text style|Estilo del texto", "Parágrafo|Paragraph|Párrafo", "Título 1|Heading 1|Título 1",
        "Título 2|Heading 2|Título 2", "Título 3|Heading 3|Título 3", "Citação|Quote|Cita", "Código|Code|Código", "Código HTML|HTML code|Código HTML",
        "Inserir|Insert|Insertar", "Inserir template|Insert template|Insertar plantilla", "Selecione um template|Select a template|Seleccione una plantilla",
        "Inserir imagem de arquivo|Insert image from file|Insertar imagen desde archivo", "Informe a URL do link:|Enter the link URL:|Ingrese la URL del enlace:",
        "Informe a URL da imagem:|Enter the image URL:|Ingrese la URL de la imagen:", "Número de linhas:|Number of rows:|Número de filas:",
        "Número de colunas:|Number of columns:|Número de columnas:", "Modo HTML ativo|HTML mode active|Modo HTML activo",
        "Alternar código HTML|Toggle HTML code|Alternar código HTML", "Visual e código|Visual and code|Visual y código",
        "Visualização segura|Safe preview|Vista previa segura", "Alterne entre a edição visual e o HTML sanitizado.|Switch between visual editing and the sanitized HTML.|Alterne entre la edición visual y el HTML saneado.",
        "Início|Home|Inicio", "Pronto|Ready|Listo", "Personalizado|Custom|Personalizado", "Padrao|Default|Predeterminado",
        "Restaurar preset|Restore preset|Restaurar preajuste", "Preset restaurado.|Preset restored.|Preajuste restaurado.",
        "Correspondência exata|Exact match|Coincidencia exacta", "Documentacao automatica|Automatic documentation|Documentación automática",
        "Tabela gerada por reflection a partir das propriedades publicas dos controles.|Table generated by reflection from the controls' public properties.|Tabla generada por reflexión a partir de las propiedades públicas de los controles.",
        "Nenhum componente encontrado para documentar.|No component found to document.|No se encontró ningún componente para documentar.",
        "Nenhuma propriedade publica propria encontrada.|No own public property found.|No se encontró ninguna propiedad pública propia.",
        "{0} propriedades|{0} properties|{0} propiedades", "Exemplo de uso|Usage example|Ejemplo de uso", "Propriedade|Property|Propiedad",
        "Tipo|Type|Tipo", "Descricao|Description|Descripción", "Origem|Source|Origen", "Obrigatorio|Required|Obligatorio",
        "Modo|Mode|Modo", "Consulta|Query|Consulta", "Edicao|Editing|Edición", "Apresentacao|Presentation|Presentación",
    ];

    /// <summary>
    /// Picker rows are key|pt|en|es, so skip 1 makes column 1 the pt-BR value. BuiltIn rows are
    /// pt|en|es, so skip 0 makes the Portuguese text both the key and the pt-BR value.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> PickerTexts = Build(Picker, 1);
    private static readonly Dictionary<string, Dictionary<string, string>> BuiltInTexts = Build(BuiltIn, 0);

    /// <summary>
    /// For the culture at position i, the value is parts[skip + i]. Example: "today|Hoje|Today|Hoy"
    /// for en-US (i = 1, skip 1) gives key "picker.today" and value parts[2], "Today". A duplicate
    /// key in a table, or a row with too few parts, throws while the type initialises, making the
    /// whole class unusable.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> Build(string[] rows, int skip)
    {
        var cultures = new[] { "pt-BR", "en-US", "es-ES" };
        // The order of the cultures array must match the column order of the rows, since the
        // position of each culture picks its column.
        return cultures.Select((culture, index) => (culture, index)).ToDictionary(item => item.culture, item => rows
            .Select(row => row.Split('|'))
            .ToDictionary(parts => skip == 1 ? "picker." + parts[0] : parts[0], parts => parts[skip + item.index], StringComparer.Ordinal));
    }

    /// <summary>
    /// The culture name must be exactly pt-BR, en-US or es-ES (en-GB, for instance, finds nothing),
    /// and the key must carry the "picker." prefix. Otherwise the method returns false.
    /// </summary>
    public static bool TryGet(string cultureName, string key, out string text)
    {
        text = string.Empty;
        return PickerTexts.TryGetValue(cultureName, out var texts) && texts.TryGetValue(key, out text!);
    }

    public static string TranslateBuiltIn(IFSLocalizer? localizer, string ptText)
    {
        // The localizer's culture wins over CurrentUICulture. Any language other than English or
        // Spanish, such as pt-PT or fr, falls to pt-BR, whose values are the literals themselves.
        var culture = (localizer?.Culture ?? CultureInfo.CurrentUICulture).TwoLetterISOLanguageName switch
        {
            "en" => "en-US",
            "es" => "es-ES",
            _ => "pt-BR",
        };
        // A literal missing from the table comes back unchanged. Placeholders such as {0} in
        // "Etapa {0}" → "Step {0}" are kept for formatting by the caller.
        return BuiltInTexts[culture].TryGetValue(ptText, out var text) ? text : ptText;
    }
}
