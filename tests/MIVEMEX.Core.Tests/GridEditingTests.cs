/*
 * Renders FSGrid<Ficha> in the HostContext test host and drives it as a user would. It covers row
 * selection and batch actions, the modal editor with each field type, inline editing, delete
 * confirmation and operation feedback. Every insert, update or delete goes through
 * OperationHandler. The Grid helper wires that handler to record each operation in _operations and
 * to answer with the test's handler, or with Ok. Behaviour that can differ between in-memory items
 * and a data provider is run both ways. The editor's client-side check is a JS interop call, which
 * EditorIsValid stubs before the editor opens.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Text;
using MIVEMEX.Core.Components;
using MIVEMEX.Core.Files;
using MIVEMEX.Core.Grid;
using MIVEMEX.Core.Notifications;
using MIVEMEX.Core.Security;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;

namespace MIVEMEX.Core.Tests;

/// <summary>
/// A host form model with a required Nome. When EditorEditContextFactory supplies it, validation
/// runs on this model instead of on the row.
/// </summary>
public sealed class FichaForm
{
    [Required(ErrorMessage = "Nome do formulário obrigatório.")] public string Nome { get; set; } = "";
}

/// <summary>
/// The row type, with one property per field editor. Qtd's Range allows 0 to 99, which the
/// form-model test goes past with 500.
/// </summary>
public sealed class Ficha
{
    public string Id { get; set; } = "";
    public string Nome { get; set; } = "";
    [Range(0, 99)] public int? Qtd { get; set; }
    public decimal? Valor { get; set; }
    public DateTime? Data { get; set; }
    public string? Cidade { get; set; }
    public string? Nivel { get; set; }
    public string? Turno { get; set; }
    public string? Plano { get; set; }
    public string? Tags { get; set; }
    public string? Obs { get; set; }
    public string? Anexo { get; set; }
}

/// <summary>Selection, batch actions, the modal editor and its field editors, inline editing, delete and feedback.</summary>
public class GridEditingTests : HostContext
{
    /// <summary>
    /// Every operation the grid submits, in order. Tests read it to see what reached the handler,
    /// and to confirm that a refused edit sent nothing.
    /// </summary>
    private readonly List<FSGridOperation<Ficha>> _operations = [];
    /// <summary>
    /// Registered as the IFSFileStorage service; the insert test then finds the uploaded attachment
    /// in it by the id the row receives.
    /// </summary>
    private readonly FSLocalFileStorage _storage;

    public GridEditingTests()
    {
        _storage = TestFiles.Storage(out _, ".pdf");
        Services.AddSingleton<IFSFileStorage>(_storage);
        Services.AddScoped<IFSHtmlSanitizer, FSHtmlSanitizer>();
    }

    /// <summary>
    /// One column per field type the editor offers. SetValue casts with as, so a value of another
    /// type becomes null; Nome falls back to an empty string. Nome is required and limited to 10
    /// characters. Nivel shows Baixo and Alto but stores B and A, and Plano offers two keyed
    /// options, each carrying a price.
    /// </summary>
    private static FSGridColumn<Ficha>[] Columns() =>
    [
        new() { Name = "Nome", Title = "Nome", Value = f => f.Nome, SetValue = (f, v) => f.Nome = v as string ?? "", Required = true, MaxLength = 10 },
        new() { Name = "Qtd", Title = "Qtd", Value = f => f.Qtd, SetValue = (f, v) => f.Qtd = v as int?, FieldType = FSGridFieldType.Integer },
        new() { Name = "Valor", Title = "Valor", Value = f => f.Valor, SetValue = (f, v) => f.Valor = v as decimal?, FieldType = FSGridFieldType.Decimal },
        new() { Name = "Data", Title = "Data", Value = f => f.Data, SetValue = (f, v) => f.Data = v as DateTime?, FieldType = FSGridFieldType.Date },
        new() { Name = "Cidade", Title = "Cidade", Value = f => f.Cidade, SetValue = (f, v) => f.Cidade = v as string, FieldType = FSGridFieldType.Select, Options = ["Natal", "Recife"] },
        new() { Name = "Nivel", Title = "Nível", Value = f => f.Nivel, SetValue = (f, v) => f.Nivel = v as string, FieldType = FSGridFieldType.SelectList, Opcoes = "Baixo;Alto", OpcoesValores = "B;A", Required = true },
        new() { Name = "Turno", Title = "Turno", Value = f => f.Turno, SetValue = (f, v) => f.Turno = v as string, FieldType = FSGridFieldType.ButtonGroup, Options = ["Manhã", "Tarde"] },
        new() { Name = "Plano", Title = "Plano", Value = f => f.Plano, SetValue = (f, v) => f.Plano = v as string, FieldType = FSGridFieldType.CheckList,
            MultiFieldOptions = [new("P1", "Básico", new Dictionary<string, string> { ["Preço"] = "10" }), new("P2", "Pleno", new Dictionary<string, string> { ["Preço"] = "20" })] },
        new() { Name = "Tags", Title = "Tags", Value = f => f.Tags, SetValue = (f, v) => f.Tags = v as string, FieldType = FSGridFieldType.Tags },
        new() { Name = "Obs", Title = "Obs", Value = f => f.Obs, SetValue = (f, v) => f.Obs = v as string, FieldType = FSGridFieldType.Html },
        new() { Name = "Anexo", Title = "Anexo", Value = f => f.Anexo, SetValue = (f, v) => f.Anexo = v as string, FieldType = FSGridFieldType.Upload },
    ];

    /// <summary>
    /// Two rows with keys 1 and 2. The first row's Valor of 10.5 is the value the invariant-format
    /// assertions read back.
    /// </summary>
    private static List<Ficha> Fichas() =>
    [
        new() { Id = "1", Nome = "Ana", Qtd = 2, Valor = 10.5m, Cidade = "Recife", Nivel = "A" },
        new() { Id = "2", Nome = "Bruno", Qtd = 1, Valor = 3m, Cidade = "Natal", Nivel = "B" },
    ];

    /// <summary>
    /// Renders the grid with these columns, Id as the key and the pt-BR culture, then lets each
    /// test add parameters through extra. With provider set, rows come from FichaProvider over the
    /// same list; otherwise they come from Itens. This lets one test body cover both data paths.
    /// handler decides each operation's result; without one, every operation succeeds.
    /// </summary>
    private IRenderedComponent<FSGrid<Ficha>> Grid(Action<ComponentParameterCollectionBuilder<FSGrid<Ficha>>> extra, List<Ficha>? items = null, bool provider = false,
        Func<FSGridOperation<Ficha>, FSGridOperationResult>? handler = null)
    {
        items ??= Fichas();
        var columns = Columns();
        return Render<FSGrid<Ficha>>(p =>
        {
            // Under pt-BR the decimal would be written 10,5, so the edit tests can tell that
            // editor inputs still hold invariant 10.5.
            p.Add(x => x.Colunas, columns).Add(x => x.KeySelector, f => f.Id).Add(x => x.Culture, new CultureInfo("pt-BR"))
             .Add(x => x.OperationHandler, operation => { _operations.Add(operation); return Task.FromResult(handler?.Invoke(operation) ?? FSGridOperationResult.Ok()); });
            if (provider) p.Add(x => x.Provider, new FichaProvider(items, columns)); else p.Add(x => x.Itens, items);
            extra(p);
        });
    }

    /// <summary>
    /// Answers each query by running FSGridQueryProcessor over the list the test holds. A row that
    /// a handler removes from that list is gone on the next query.
    /// </summary>
    private sealed class FichaProvider(List<Ficha> items, IReadOnlyList<FSGridColumn<Ficha>> columns) : IFSGridDataProvider<Ficha>
    {
        public Task<FSGridResult<Ficha>> QueryAsync(FSGridQuery query, CancellationToken cancellationToken) =>
            Task.FromResult(FSGridQueryProcessor.Apply(items, query, columns));
    }

    /// <summary>
    /// Makes the MIVEMEX_Core.gridValidateEditor call return valid, whatever its arguments.
    /// </summary>
    private void EditorIsValid(bool valid) => JSInterop.Setup<bool>("MIVEMEX_Core.gridValidateEditor", _ => true).SetResult(valid);

    [Theory, InlineData(false), InlineData(true)]
    public void Selected_rows_go_to_the_batch_action(bool provider)
    {
        FSGridBatchOperation<Ficha>? batch = null;
        var cut = Grid(p => p.Add(x => x.AcoesLote, [new FSGridBatchAction("arquivar", "Arquivar")])
            .Add(x => x.OnBatchOperation, (FSGridBatchOperation<Ficha> b) => batch = b), provider: provider);
        var button = cut.FindAll(".fs-grid-toolbar-actions button").Single(b => b.TextContent.Contains("Arquivar"));
        Assert.True(button.HasAttribute("disabled"));
        cut.Find("tbody tr[aria-label^=Ana] .fs-grid-selection-cell input").Change(true);
        cut.FindAll(".fs-grid-toolbar-actions button").Single(b => b.TextContent.Contains("Arquivar")).Click();
        Assert.Equal("arquivar", batch!.Action);
        Assert.Equal(["Ana"], batch.Items.Select(f => f.Nome));
    }

    [Fact]
    public async Task Creates_a_record_through_the_built_in_field_editors()
    {
        EditorIsValid(true);
        // The HTML editor's content is read through a JS call, so this stub supplies the markup
        // that Obs must end up holding.
        JSInterop.Setup<string>("MIVEMEX_Core.htmlEditor.html", _ => true).SetResult("<p>Olá <b>mundo</b></p>");
        var cut = Grid(p => p.Add(x => x.HabilitarNovo, true).Add(x => x.ItemFactory, () => new Ficha { Id = "9" }));
        cut.FindAll(".fs-grid-toolbar-actions button").Single(b => b.TextContent.Contains("Novo")).Click();
        // Editor inputs have ids made of the grid's own id, then _Field_, then the column name.
        string Field(string name) => $"#{cut.Find(".fs-grid").Id}_Field_{name}";

        cut.Find(Field("Nome")).Change("Célia");
        cut.Find(Field("Qtd")).Change("4");
        // The decimal is typed in invariant form, 2.5, although the culture is pt-BR; the date
        // uses the yyyy-MM-dd form.
        cut.Find(Field("Valor")).Change("2.5");
        cut.Find(Field("Data")).Change("2024-03-01");
        cut.Find(Field("Cidade")).Change("Natal");
        // Option inputs carry the stored value, so ticking value A selects Alto.
        cut.Find(".fs-grid-option-editor input[value=A]").Change(true);
        cut.Find(".fs-grid-option-editor input[value=Tarde]").Change(true);
        // The second option's button picks P2, so Plano stores the option key rather than its
        // label.
        cut.FindAll(".fs-grid-multi-option tbody button")[1].Click();
        var tags = cut.FindComponent<FSTagBox>();
        tags.Find("input[role=combobox]").Input("vip");
        // Typing alone does not add a tag; the Enter key, run through InvokeAsync on the renderer,
        // commits vip.
        await cut.InvokeAsync(() => tags.Instance.TagKeyAsync("Enter"));
        // This input event's empty text is not what Obs receives; the stubbed markup is.
        cut.Find("[contenteditable]").Input("");
        cut.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(TestFiles.Genuine(".pdf"), "contrato.pdf", contentType: "application/pdf"));
        // The upload completes asynchronously, so the test waits until the file name is shown
        // before saving.
        cut.WaitForAssertion(() => Assert.Contains("contrato.pdf", cut.Find(".fs-grid-file-name").TextContent));

        cut.Find(".modal-footer .btn-primary").Click();

        var insert = Assert.Single(_operations);
        Assert.Equal("insert", insert.Kind);
        var f = insert.Item;
        // One tuple checks every saved field. The Valor typed as 2.5 arrives as 2.5m, and the date
        // arrives as 1 March 2024.
        Assert.Equal(("Célia", 4, 2.5m, new DateTime(2024, 3, 1), "Natal", "A", "Tarde", "P2", "vip", "<p>Olá <b>mundo</b></p>"),
            (f.Nome, f.Qtd, f.Valor, f.Data, f.Cidade, f.Nivel, f.Turno, f.Plano, f.Tags, f.Obs));
        // Anexo holds a stored file id. The stored name ends with the original name after its last
        // underscore, so only that part is compared.
        Assert.Equal("contrato.pdf", (await _storage.ListAsync()).Single(s => s.Id == f.Anexo).Name.Split('_').Last());
        Assert.Empty(cut.FindAll(".modal"));
        // On success the modal closes and the grid shows its insert message.
        Assert.Equal("Registro incluído.", cut.Find(".fs-grid-operation-message").TextContent);
    }

    [Fact]
    public void Edit_shows_numbers_in_the_invariant_form_and_saves_the_changes()
    {
        EditorIsValid(true);
        // Opening the edit modal fills Valor as invariant 10.5 and ticks the option for the stored
        // A. The update then carries key 1 and the new name, and the row shows the new name.
        var cut = Grid(p => p.Add(x => x.HabilitarEditar, true));
        cut.Find("tbody tr[aria-label^=Ana] .fs-grid-edit-cell button").Click();
        string Field(string name) => $"#{cut.Find(".fs-grid").Id}_Field_{name}";
        Assert.Equal("10.5", cut.Find(Field("Valor")).GetAttribute("value"));
        Assert.True(cut.Find(".fs-grid-option-editor input[value=A]").HasAttribute("checked"));
        cut.Find(Field("Nome")).Change("Aninha");
        cut.Find(".modal-footer .btn-primary").Click();
        Assert.Equal(("update", "1", "Aninha"), (_operations[0].Kind, _operations[0].Key, _operations[0].Item.Nome));
        Assert.Equal("Aninha", cut.Find("tbody [data-field=Nome]").TextContent);
    }

    /// <summary>
    /// An empty name and a 17-character name, over MaxLength 10, both leave one summary message and
    /// send nothing. The client check is stubbed to fail only for the empty name, so the column
    /// rule alone must stop the long one.
    /// </summary>
    [Theory]
    [InlineData("", "Nome: Valor obrigatório ou fora dos limites permitidos.")]
    [InlineData("Nome longo demais", "Nome: Valor obrigatório ou fora dos limites permitidos.")]
    public void Editor_refuses_a_value_outside_the_column_rules(string nome, string error)
    {
        EditorIsValid(nome.Length > 0);
        var cut = Grid(p => p.Add(x => x.HabilitarEditar, true));
        cut.Find("tbody tr[aria-label^=Ana] .fs-grid-edit-cell button").Click();
        cut.Find($"#{cut.Find(".fs-grid").Id}_Field_Nome").Change(nome);
        cut.Find(".modal-footer .btn-primary").Click();
        Assert.Empty(_operations);
        Assert.Equal(error, cut.Find(".fs-grid-validation-summary li").TextContent);
    }

    [Theory]
    [InlineData("Ana", null)]
    [InlineData("", "Nome do formulário obrigatório.")]
    public void Editor_validates_the_host_form_model_instead_of_the_row(string formNome, string? error)
    {
        EditorIsValid(true);
        var cut = Grid(p => p.Add(x => x.HabilitarEditar, true).Add(x => x.EditorEditContextFactory, _ => new EditContext(new FichaForm { Nome = formNome })));
        cut.Find("tbody tr[aria-label^=Ana] .fs-grid-edit-cell button").Click();
        cut.Find($"#{cut.Find(".fs-grid").Id}_Field_Qtd").Change("500");
        cut.Find(".modal-footer .btn-primary").Click();
        if (error is null) Assert.Equal(("update", 500), (_operations.Single().Kind, _operations.Single().Item.Qtd));
        else Assert.Equal([error], cut.FindAll(".fs-grid-validation-summary li").Select(li => li.TextContent));
        // (1, 0) means one operation was sent and the modal closed; (0, 1) means nothing was sent
        // and the footer is still shown.
        Assert.Equal(error is null ? (1, 0) : (0, 1), (_operations.Count, cut.FindAll(".modal-footer").Count));
    }

    [Theory, InlineData(false), InlineData(true)]
    public void Inline_edits_are_saved_from_the_toolbar(bool provider)
    {
        EditorIsValid(true);
        // With open inline editing, each row's cells render as inputs. Salvar stays disabled until
        // a value changes, and the save then sends update-inline with the parsed decimal.
        var cut = Grid(p => p.Add(x => x.HabilitarEdicaoInlineAberta, true), provider: provider);
        var save = () => cut.FindAll(".fs-grid-toolbar-actions button").Single(b => b.TextContent.Contains("Salvar"));
        Assert.True(save().HasAttribute("disabled"));
        // The selector finds Valor's input by step=any; its value is invariant 10.5 despite pt-BR.
        Assert.Equal("10.5", cut.Find("tbody tr[aria-label^=Ana] input[type=number][step=any]").GetAttribute("value"));
        cut.Find("tbody tr[aria-label^=Ana] input[type=number][step=any]").Change("4.25");
        save().Click();
        Assert.Equal(("update-inline", "1", 4.25m), (_operations[0].Kind, _operations[0].Key, _operations[0].Item.Valor));
    }

    [Theory, InlineData(false), InlineData(true)]
    public void Delete_asks_for_confirmation_and_reports_in_an_alert_and_a_toast(bool provider)
    {
        var toasts = new List<string>();
        // Toasts are collected from the service event, so the test can require exactly one
        // message.
        Services.GetRequiredService<IFSToastService>().MessageAdded += message => toasts.Add(message.Message);
        var items = Fichas();
        // The handler removes the deleted row from items, the same list the grid or the provider
        // reads.
        var cut = Grid(p => p.Add(x => x.HabilitarExcluir, true).Add(x => x.HabilitarToastOperacoes, true), items, provider,
            operation => { items.RemoveAll(f => f.Id == operation.Key); return FSGridOperationResult.Ok(); });
        cut.Find("tbody tr[aria-label^=Bruno] .fs-grid-actions-cell .btn-outline-danger").Click();
        // The confirmation shows the row's fields, under data-key 2, before any operation is sent.
        Assert.Equal("Bruno", cut.Find(".fs-grid-delete-item[data-key='2'] [data-field=Nome] dd").TextContent);
        Assert.Empty(_operations);
        cut.Find(".modal-footer .btn-danger").Click();
        Assert.Equal(("delete", "2"), (_operations[0].Kind, _operations[0].Key));
        Assert.Equal(["Ana"], cut.FindAll("tbody [data-field=Nome]").Select(e => e.TextContent));
        Assert.Equal("Registro(s) excluído(s).", cut.Find(".alert-success.fs-grid-operation-message").TextContent);
        Assert.Equal(["Registro(s) excluído(s)."], toasts);
    }

    [Fact]
    public void A_refused_operation_keeps_the_record_and_reports_the_failure()
    {
        // Every operation fails here. The grid shows its generic failure text instead of the
        // handler's locked, and both rows stay listed.
        var cut = Grid(p => p.Add(x => x.HabilitarExcluir, true), handler: _ => FSGridOperationResult.Failure("locked"));
        cut.Find("tbody tr[aria-label^=Bruno] .fs-grid-actions-cell .btn-outline-danger").Click();
        cut.Find(".modal-footer .btn-danger").Click();
        Assert.Equal("Não foi possível concluir a operação.", cut.Find(".fs-grid-delete-fields .alert-danger").TextContent);
        Assert.Equal(2, cut.FindAll("tbody [data-field=Nome]").Count);
    }
}
