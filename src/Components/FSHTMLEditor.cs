/*
 * Implements a Blazor rich-text HTML editor field. It renders a tabbed ribbon toolbar, an editable
 * surface, an optional raw-HTML textarea, hidden form fields, a footer and a preview. The
 * JavaScript module MIVEMEX_Core.htmlEditor runs commands on the browser DOM and returns the
 * resulting HTML. Every edit, command, template or image insert goes through UpdateAsync, which
 * cleans, sanitizes and length-caps the HTML. It then stores the result in ValorComponente,
 * notifies the cascading EditContext and raises the change callbacks. After each render,
 * OnAfterRenderAsync pushes the server value back to the DOM whenever it differs from the value
 * last sent (_clientValue).
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MIVEMEX.Core.Localization;
using MIVEMEX.Core.Files;
using MIVEMEX.Core.Security;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.DependencyInjection;

namespace MIVEMEX.Core.Components;

/// <summary>
/// Blazor field component that keeps its HTML value on the server and mirrors it into a
/// contenteditable element through JS interop; DisposeAsync detaches form validation and releases
/// the client-side editor.
/// </summary>
public class FSHTMLEditor:FSComponentBase,IAsyncDisposable
{
    /// <summary>
    /// Added as a bare attribute to every rendered element; the same value is written literally
    /// inside the two icon markup strings in BuildEditor, so both places must change together.
    /// </summary>
    private const string Scope="b-pzkmfb2jg9";
    /// <summary>
    /// Currently shown ribbon tab, one of "home", "insert" or "view". It only drives CSS classes
    /// and aria-selected; panels for disallowed tabs are not rendered at all.
    /// </summary>
    private string _activeTab="home";
    /// <summary>
    /// True while an uploaded image is being processed; it rejects re-entrant uploads and disables
    /// the file input on renders made during processing.
    /// </summary>
    private bool _imageBusy;
    /// <summary>
    /// Set once OnAfterRenderAsync has initialized the client editor; DisposeAsync only calls the
    /// JS dispose when it is true.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Last HTML pushed to or read from the editor surface. OnAfterRenderAsync compares it with
    /// SanitizedValue and pushes only when they differ, which keeps a render from overwriting text
    /// the user just typed.
    /// </summary>
    private string _clientValue;
    /// <summary>
    /// Validation state: the EditContext that handlers are subscribed to, the store holding this
    /// field's messages, and the field they are reported under. All are replaced together by
    /// RegisterFormValidation.
    /// </summary>
    private EditContext _registeredContext;
    private ValidationMessageStore _validationMessages;
    private FieldIdentifier _validationField;
    /// <summary>
    /// Becomes true once the form or this field has been validated. After that, each parameter
    /// update re-evaluates the required rule; it is reset when validation is detached.
    /// </summary>
    private bool _validationRequested;
    /// <summary>
    /// Content of the raw-HTML textarea. It is refreshed from the sanitized value when source mode
    /// starts and after server-side updates, and set from the typed text while in source mode.
    /// </summary>
    private string _sourceValue=string.Empty;
    /// <summary>
    /// Status line override. Once set by an image upload or the length cap, it stays until another
    /// message replaces it; it is never cleared back to the default text.
    /// </summary>
    private string _status=string.Empty;
    private bool _sourceMode;
    /// <summary>
    /// Set by the first user input in either editor; the valid/invalid styling and feedback text
    /// only appear after this.
    /// </summary>
    private bool _touched;
    /// <summary>
    /// Guards DisposeAsync against running twice and stops OnAfterRenderAsync from calling into JS
    /// after disposal.
    /// </summary>
    private bool _disposed;
    [Inject] private IFSHtmlSanitizer Sanitizer {get;set;}
    [Inject] private IFSFileStorage Storage {get;set;}
    [Inject] private IFSLocalizer Localizer {get;set;}
    [Inject] private IServiceProvider Services {get;set;}
    [Inject] private Microsoft.JSInterop.IJSRuntime JS {get;set;}
    [Parameter] public int ID_Componente {get;set;}
    [Parameter] public bool Obrigatoria {get;set;}
    [Parameter] public int IDComponentePai {get;set;}
    [Parameter] public string ComponenteFilho {get;set;}
    [Parameter] public string ValorComponente {get;set;}
    [Parameter] public EventCallback<string> ValorComponenteChanged {get;set;}
    [CascadingParameter] private EditContext FormContext {get;set;}
    [Parameter] public System.Linq.Expressions.Expression<Func<string>> ValorComponenteExpression {get;set;}
    [Parameter] public EventCallback<string> OnClientChange {get;set;}
    [Parameter] public string AlturaEditor {get;set;}="320px";
    [Parameter] public int AlturaMinima {get;set;}=220;
    [Parameter] public string Placeholder {get;set;}
    /// <summary>
    /// Maximum plain-text length; zero or negative disables the cap in UpdateAsync and the "/ max"
    /// suffix in the counter.
    /// </summary>
    [Parameter] public int MaxLength {get;set;}
    [Parameter] public bool ToolbarBasica {get;set;}
    [Parameter] public bool ModoCompacto {get;set;}
    [Parameter] public bool MostrarContadorCaracteres {get;set;}=true;
    [Parameter] public bool MostrarVisualizacaoHtml {get;set;}=true;
    [Parameter] public string PresetToolbar {get;set;}="full";
    [Parameter] public bool SanitizarHtml {get;set;}=true;
    [Parameter] public bool PermitirUploadImagem {get;set;}=true;
    [Parameter,Description("True envia imagens ao IFSFileStorage autorizado do host; false usa imagem inline somente quando FSHtmlImagePolicy permite.")] public bool UsarUploadServidor {get;set;}
    [Parameter,Description("Compatibilidade Web Forms: sem efeito no Core. Nenhuma página ASPX é chamada; use IFSFileStorage e BasePathArquivos.")] public string UploadImagePage {get;set;}="FSHtmlEditorUpload.aspx";
    [Parameter,Description("Metadado legado sem efeito de roteamento no Core: não define raiz, pasta ou autorização. A localização física pertence ao storage do host.")] public string PastaUploadImagem {get;set;}="~/uploads/html-editor";
    [Parameter] public string PrefixoImagem {get;set;}="htmlimg";
    [Parameter] public int TamanhoMaximoUploadKB {get;set;}=4096;
    /// <summary>
    /// Accepts either a separator-delimited string or a sequence of strings; see
    /// AllowedImageExtensions for how each form is parsed.
    /// </summary>
    [Parameter] public object ExtensoesImagemPermitidas {get;set;}=".png;.jpg;.jpeg;.gif;.webp;.bmp";
    [Parameter] public bool AceitarBase64ComoFallback {get;set;}=true;
    [Parameter] public bool LimparHtmlWord {get;set;}=true;
    [Parameter] public bool PermitirArrastarImagem {get;set;}=true;
    /// <summary>
    /// Named HTML snippets offered in the template selector; TemplatesHtml entries are merged over
    /// these by ParseTemplates.
    /// </summary>
    [Parameter] public IReadOnlyDictionary<string,string> Templates {get;set;}=new Dictionary<string,string>();
    [Parameter] public string TemplatesHtml {get;set;}
    [Parameter] public string BasePathArquivos {get;set;}="/_mivemex/files/";
    /// <summary>
    /// Looked up from the service provider on every access; when no
    /// IOptions&lt;FSHtmlImagePolicy&gt; is registered, a default-constructed policy is used.
    /// </summary>
    private FSHtmlImagePolicy ImagePolicy=>(Services.GetService(typeof(IOptions<FSHtmlImagePolicy>)) as IOptions<FSHtmlImagePolicy>)?.Value??new FSHtmlImagePolicy();
    /// <summary>
    /// Inline base64 fallback is advertised to the client only when the parameter and both policy
    /// switches allow it; any one false disables it.
    /// </summary>
    private bool EffectiveImageFallback=>AceitarBase64ComoFallback && ImagePolicy.AllowBase64Fallback && ImagePolicy.AllowInlineImages;
    /// <summary>
    /// Treats the value as filled when it has visible text or an img tag. Example:
    /// "&lt;p&gt;&lt;img src=a.png&gt;&lt;/p&gt;" has plain length 0, but it still counts as
    /// content because the img pattern matches.
    /// </summary>
    private bool HasContent=>PlainTextLength>0||Regex.IsMatch(SanitizedValue,"<img\\s",RegexOptions.IgnoreCase);
    /// <summary>
    /// Every element id is derived from one token, so JS interop calls, composite validation and
    /// aria references all rely on these strings staying in sync.
    /// </summary>
    private string ComponentToken=>ResolveComponentToken(ID_Componente);
    private string ContainerId=>$"componente_{ComponentToken}";
    private string RootId=>$"HTML_ROOT_{ComponentToken}";
    private string EditorId=>$"HTML_EDITOR_{ComponentToken}";
    private string SourceId=>$"HTML_SOURCE_{ComponentToken}";
    private string HiddenId=>$"HTML_VALUE_{ComponentToken}";
    private string CounterId=>$"HTML_COUNTER_{ComponentToken}";
    private string StatusId=>$"HTML_STATUS_{ComponentToken}";
    private string FileId=>$"HTML_FILE_{ComponentToken}";
    private string FeedbackId=>EditorId+"_Feedback";
    /// <summary>
    /// Null when not required, so Blazor omits the aria-describedby and data-val-required
    /// attributes entirely.
    /// </summary>
    private string FeedbackReference=>Obrigatoria?FeedbackId:null;
    private string RequiredAttribute=>Obrigatoria?Localizer["common.required"]:null;
    /// <summary>
    /// ToolbarBasica overrides the preset. Otherwise the trimmed, lower-cased PresetToolbar is
    /// mapped, and unknown names fall to "full". Example: " Medio " maps to "standard", giving the
    /// insert tab but no tables and no HTML source view.
    /// </summary>
    private string Preset=>ToolbarBasica?"basic":PresetToolbar.Trim().ToLowerInvariant() switch
    {
        "basic" or "basico"=>"basic",
        "standard" or "padrao" or "medio" or "medium"=>"standard",
        _=>"full"
    };
    private bool AllowAdvanced=>Preset!="basic";
    private bool AllowTables=>Preset=="full";
    private bool AllowSource=>MostrarVisualizacaoHtml&&Preset=="full";
    /// <summary>
    /// Adds is-valid or is-invalid only after the user has edited a required field, so an untouched
    /// empty form starts without error styling.
    /// </summary>
    private string RootCssClass=>"fs-html-editor"+(ModoCompacto?" fs-html-editor-compact":string.Empty)+(_touched&&Obrigatoria?(HasContent?" is-valid":" is-invalid"):string.Empty);
    /// <summary>
    /// The minimum height never drops below 120px (AlturaMinima 80 renders min-height:120px); the
    /// height goes through FSCssSecurity.Length with 320px as the fallback argument.
    /// </summary>
    private string EditorStyle=>$"min-height:{Math.Max(120,AlturaMinima)}px;height:{FSCssSecurity.Length(AlturaEditor,"320px")}";
    private string ResolvedPlaceholder=>string.IsNullOrWhiteSpace(Placeholder)?UI("Digite ou cole o conteúdo..."):Placeholder;
    /// <summary>
    /// Recomputed on every access. When sanitizing is on, the stored value passes through the
    /// injected sanitizer; otherwise null becomes an empty string and the value is used as is.
    /// </summary>
    private string SanitizedValue=>SanitizarHtml?Sanitizer.Sanitize(ValorComponente):ValorComponente??string.Empty;
    private int PlainTextLength=>PlainLength(SanitizedValue);
    /// <summary>
    /// An explicit _status message wins; otherwise the text reflects whether source mode is on.
    /// </summary>
    private string StatusText=>!string.IsNullOrWhiteSpace(_status)?_status:(_sourceMode?UI("Modo HTML ativo"):UI("Pronto"));
    private string StatusCssClass=>"fs-html-status"+(_touched&&Obrigatoria&&!HasContent?" is-invalid":string.Empty);
    private string FeedbackCssClass=>_touched&&HasContent?"valid-feedback":"invalid-feedback";
    private string FeedbackText=>_touched&&HasContent?Localizer.Get("common.valid","Válido."):Localizer["common.required"];
    /// <summary>
    /// A string is split on ';' or ',' by ParseExtensions. A sequence is only normalized, with no
    /// deduplication or default substitution. Any other type, including null, yields the built-in
    /// list.
    /// </summary>
    private IReadOnlyList<string> AllowedImageExtensions=>ExtensoesImagemPermitidas switch{string value=>ParseExtensions(value),IEnumerable<string> values=>values.Select(NormalizeExtension).ToArray(),_=>new[]{".png",".jpg",".jpeg",".gif",".webp",".bmp"}};
    /// <summary>
    /// Rebuilt each render, so "disabled" follows _imageBusy, and "accept" joins the same
    /// normalized extensions that ImageSelectedAsync checks.
    /// </summary>
    private IDictionary<string,object> ImageInputAttributes=>new Dictionary<string,object>{["id"]=FileId,["disabled"]=_imageBusy,["accept"]=string.Join(',',AllowedImageExtensions),["class"]="fs-html-hidden"};
    /// <summary>
    /// Parsed again on every access, so edits to Templates or TemplatesHtml take effect on the next
    /// render without caching.
    /// </summary>
    private IReadOnlyDictionary<string,string> ResolvedTemplates=>ParseTemplates();

    /// <summary>
    /// Sets the inherited title position to "topo" before any parameters are applied.
    /// </summary>
    public FSHTMLEditor()
    {
        PosicaoTitulo="topo";
    }

    /// <summary>
    /// Runs on every parameter update, so a new cascading EditContext or a changed value expression
    /// re-subscribes validation.
    /// </summary>
    protected override void OnParametersSet()=>RegisterFormValidation();

/// <summary>
/// Runs after every render, not just the first. It first syncs the DOM with the server value, then
/// calls initialize and the composite validation setup with the current flags.
/// </summary>
protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if(_disposed)return;
        // Only pushes when the server value differs from what the client last had, so ordinary
        // typing round-trips are not echoed back. This also resets the source textarea to the
        // sanitized value.
        if(_clientValue!=SanitizedValue)
        {
            await JS.InvokeAsync<string>("MIVEMEX_Core.htmlEditor.set",EditorId,SanitizedValue);
            _clientValue=SanitizedValue;
            _sourceValue=SanitizedValue;
        }
        await JS.InvokeVoidAsync("MIVEMEX_Core.htmlEditor.initialize",RootId,EditorId,FileId,PermitirArrastarImagem,PermitirUploadImagem,DependencyActive);
        // The composite validator watches the visible element: the textarea in source mode, the
        // editable surface otherwise. Both are paired with the hidden validation textarea.
        await JS.InvokeAsync<bool>("MIVEMEX_Core.initializeCompositeValidation",RootId,_sourceMode?SourceId:EditorId,$"{HiddenId}_validation");
        _initialized=true;
    }

    private void ActivateTab(string tab)=>_activeTab=tab;
    private string TabClass(string tab)=>"fs-html-ribbon-tab"+(_activeTab==tab?" is-active":string.Empty);
    private string PanelClass(string tab)=>"fs-html-ribbon-panel"+(_activeTab==tab?" is-active":string.Empty);
    /// <summary>
    /// Builds a ribbon group whose buttons run formatting commands through ExecuteAsync. Sequence
    /// numbers start at 0 because each RenderFragment is its own region of the render tree.
    /// </summary>
    private RenderFragment RibbonGroup(string title,IEnumerable<(string Command,string Text,string Icon)> buttons)=>builder=>
    {
        int sequence=0;
        builder.OpenElement(sequence++,"div");
        builder.AddAttribute(sequence++,"class","fs-html-ribbon-group");
        builder.OpenElement(sequence++,"div");
        builder.AddAttribute(sequence++,"class","fs-html-ribbon-tools");
        // AddButton advances the shared counter by reference, so each button's elements get
        // consecutive sequence numbers after those already used.
        foreach(var button in buttons)AddButton(builder,ref sequence,button.Text,button.Icon,()=>ExecuteAsync(button.Command,null));
        builder.CloseElement();
        builder.OpenElement(sequence++,"div");
        builder.AddAttribute(sequence++,"class","fs-html-ribbon-group-title");
        builder.AddContent(sequence++,UI(title));
        builder.CloseElement();
        builder.CloseElement();
    };
    /// <summary>
    /// Same layout as RibbonGroup, but its buttons call ActionAsync for actions that may prompt the
    /// user, such as links, image URLs and tables.
    /// </summary>
    private RenderFragment ActionGroup(string title,IEnumerable<(string Action,string Text,string Icon)> buttons)=>builder=>
    {
        int sequence=0;
        builder.OpenElement(sequence++,"div");
        builder.AddAttribute(sequence++,"class","fs-html-ribbon-group");
        builder.OpenElement(sequence++,"div");
        builder.AddAttribute(sequence++,"class","fs-html-ribbon-tools");
        foreach(var button in buttons)AddButton(builder,ref sequence,button.Text,button.Icon,()=>ActionAsync(button.Action));
        builder.CloseElement();
        builder.OpenElement(sequence++,"div");
        builder.AddAttribute(sequence++,"class","fs-html-ribbon-group-title");
        builder.AddContent(sequence++,UI(title));
        builder.CloseElement();
        builder.CloseElement();
    };
    /// <summary>
    /// Emits a button with an icon and a localized label. The label is used both as the tooltip and
    /// as the visible span text.
    /// </summary>
    private void AddButton(RenderTreeBuilder builder,ref int sequence,string text,string icon,Func<Task> action)
    {
        builder.OpenElement(sequence++,"button");
        builder.AddAttribute(sequence++,"type","button");
        builder.AddAttribute(sequence++,"class","fs-html-ribbon-btn");
        builder.AddAttribute(sequence++,"title",UI(text));
        builder.AddAttribute(sequence++,"onclick",EventCallback.Factory.Create(this,action));
        builder.OpenElement(sequence++,"i");
        builder.AddAttribute(sequence++,"class",icon);
        builder.AddAttribute(sequence++,"aria-hidden","true");
        builder.CloseElement();
        builder.OpenElement(sequence++,"span");
        builder.AddContent(sequence++,UI(text));
        builder.CloseElement();
        builder.CloseElement();
    }
    /// <summary>
    /// The selected option value (p, h1, h2, h3, blockquote, pre) is passed as the argument of the
    /// formatBlock command.
    /// </summary>
    private async Task FormatChangedAsync(ChangeEventArgs args)=>await ExecuteAsync("formatBlock",args.Value?.ToString());
    /// <summary>
    /// Ignored while the field is disabled by its dependency or while raw-HTML mode hides the
    /// surface. JS returns the surface HTML after the command, and it is normalized through
    /// UpdateAsync.
    /// </summary>
    private async Task ExecuteAsync(string command,string value)
    {
        if(!DependencyActive)return;
        if(_sourceMode)return;
        var current=await JS.InvokeAsync<string>("MIVEMEX_Core.htmlEditor.command",EditorId,command,value);
        await UpdateAsync(current);
    }
    private async Task ActionAsync(string action)
    {
        if(!DependencyActive)return;
        if(_sourceMode)return;
        // The anonymous object supplies localized prompt texts for actions that ask for a URL or
        // for table dimensions.
        var current=await JS.InvokeAsync<string>("MIVEMEX_Core.htmlEditor.action",EditorId,action,new{Link=UI("Informe a URL do link:"),Image=UI("Informe a URL da imagem:"),Rows=UI("Número de linhas:"),Columns=UI("Número de colunas:")});
        await UpdateAsync(current);
    }
    /// <summary>
    /// The input event carries no HTML, so the current markup is read from the surface through JS
    /// before it is normalized.
    /// </summary>
    private async Task HandleInputAsync()
    {
        if(!DependencyActive)return;
        _touched=true;
        var current=await JS.InvokeAsync<string>("MIVEMEX_Core.htmlEditor.html",EditorId);
        await UpdateAsync(current);
    }
    /// <summary>
    /// updateEditor is false so the hidden visual surface and _sourceValue are not rewritten while
    /// the user types raw HTML. Because _clientValue stays stale, the next render pushes the
    /// sanitized value into the surface and the textarea.
    /// </summary>
    private async Task SourceChangedAsync(ChangeEventArgs args)
    {
        if(!DependencyActive)return;
        _touched=true;
        _sourceValue=args.Value?.ToString()??string.Empty;
        await UpdateAsync(_sourceValue,updateEditor:false);
    }
    /// <summary>
    /// Switching between the visual surface and the raw textarea. Entering source mode first
    /// captures and normalizes the surface HTML so the textarea shows the current sanitized value.
    /// </summary>
    private async Task ToggleSourceAsync()
    {
        if(!_sourceMode)
        {
            var current=await JS.InvokeAsync<string>("MIVEMEX_Core.htmlEditor.html",EditorId);
            await UpdateAsync(current);
            _sourceValue=SanitizedValue;
            _sourceMode=true;
            _activeTab="view";
        }
        else
        {
            _sourceMode=false;
            _activeTab="home";
            // Leaving source mode pushes the value normalized from the textarea edits back into
            // the visual surface.
            await JS.InvokeAsync<string>("MIVEMEX_Core.htmlEditor.set",EditorId,SanitizedValue);
        }
    }
    /// <summary>
    /// The placeholder option has an empty value and unknown names are not found, so both are
    /// ignored; a match inserts the snippet at the caret through JS.
    /// </summary>
    private async Task TemplateChangedAsync(ChangeEventArgs args)
    {
        if(!DependencyActive)return;
        var name=args.Value?.ToString();
        if(!string.IsNullOrEmpty(name)&&ResolvedTemplates.TryGetValue(name,out var template))
        {
            var current=await JS.InvokeAsync<string>("MIVEMEX_Core.htmlEditor.insertHtml",EditorId,template);
            await UpdateAsync(current);
        }
    }
    /// <summary>
    /// Opens the browser file dialog by clicking the hidden InputFile element, which has the id
    /// FileId.
    /// </summary>
    private async Task OpenImagePickerAsync()=>await JS.InvokeVoidAsync("MIVEMEX_Core.click",FileId);
    /// <summary>
    /// Validates and stores one chosen image, inserts it at the caret and normalizes the result.
    /// Only the exception types listed in the catch filter become a "rejected" status; any other
    /// exception propagates.
    /// </summary>
    private async Task ImageSelectedAsync(InputFileChangeEventArgs args)
    {
        if(!DependencyActive)return;
        if(!PermitirUploadImagem||_imageBusy)return;
        _imageBusy=true;
        try
        {
            var file=args.File;
            var extension=NormalizeExtension(Path.GetExtension(file.Name));
            // Extensions are compared after normalization. Example: "Photo.JPG" gives ".jpg". A
            // file without an extension gives ".", which never matches.
            if(!AllowedImageExtensions.Contains(extension,StringComparer.OrdinalIgnoreCase))throw new InvalidDataException("Image extension is not allowed.");
            // The byte limit is the smaller of the parameter and the policy. Example: 4096 KB
            // gives 4,194,304 bytes unless MaxFileSizeBytes is lower, and 0 or a negative value
            // clamps to 1024 bytes.
            var maximum=Math.Min(Math.Max(1,TamanhoMaximoUploadKB)*1024L,ImagePolicy.MaxFileSizeBytes);
            // OpenReadStream throws IOException when the file exceeds the limit, which lands in
            // the catch below as a rejection.
            await using var stream=file.OpenReadStream(maximum);
            await using var buffer=new MemoryStream();
            await stream.CopyToAsync(buffer);
            // The whole image is buffered in memory first. The uploader receives the raw
            // AceitarBase64ComoFallback parameter together with the policy, and it decides between
            // stored and inline results.
            var result=await new FSHtmlImageUploader(Storage,ImagePolicy).UploadAsync(file.Name,file.ContentType,buffer,UsarUploadServidor,AceitarBase64ComoFallback,BasePathArquivos,PrefixoImagem);
            // Status key precedence: fallback first, then stored, otherwise inserted.
            _status=Localizer[result.UsedFallback?"htmleditor.image_fallback":result.Stored?"htmleditor.image_stored":"htmleditor.image_inserted"];
            var current=await JS.InvokeAsync<string>("MIVEMEX_Core.htmlEditor.insertImage",EditorId,result.Url,file.Name);
            await UpdateAsync(current);
        }
        catch(Exception exception) when(exception is IOException or InvalidDataException or InvalidOperationException or ArgumentException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            (Services.GetService(typeof(ILogger<FSHTMLEditor>)) as ILogger<FSHTMLEditor>)?.LogDebug(exception,"Editor image processing was rejected.");
            // The exception is only logged at debug level; the user sees the localized rejection
            // message, and the finally block always clears _imageBusy.
            _status=Localizer["htmleditor.image_rejected"];
        }
        finally{_imageBusy=false;}
    }
    /// <summary>
    /// Single path for every value change. Word cleanup, then sanitizing, then the length cap, then
    /// storing, validation notice and callbacks. updateEditor false (source mode) skips all DOM
    /// writes and leaves _clientValue and _sourceValue untouched.
    /// </summary>
    private async Task UpdateAsync(string value,bool updateEditor=true)
    {
        if(!DependencyActive)return;
        var clean=LimparHtmlWord?FSWordHtmlCleaner.Clean(value):value??string.Empty;
        if(SanitizarHtml)clean=Sanitizer.Sanitize(clean);
        // The surface is rewritten only when cleaning changed the markup, so the DOM shows exactly
        // what will be stored.
        if(updateEditor&&!string.Equals(clean,value??string.Empty,StringComparison.Ordinal))
            await JS.InvokeAsync<string>("MIVEMEX_Core.htmlEditor.set",EditorId,clean);
        // Over the cap, formatting is dropped. Example: MaxLength 3 with "<b>abcd</b>" stores
        // "abc" as encoded plain text, and the surface is overwritten with it.
        if(MaxLength>0&&PlainLength(clean)>MaxLength)
        {
            _status=UI("Limite máximo atingido.");
            clean=TruncateHtmlText(clean,MaxLength);
            if(updateEditor)await JS.InvokeAsync<string>("MIVEMEX_Core.htmlEditor.set",EditorId,clean);
        }
        // The change is computed before assignment. The EditContext is notified even for an
        // unchanged value, but the callbacks fire only on a real change.
        var changed=ValorComponente!=clean;
        ValorComponente=clean;
        if(updateEditor)_clientValue=clean;
        // Raises OnFieldChanged, which this component also handles in ValidateField to refresh its
        // own required message.
        _registeredContext?.NotifyFieldChanged(_validationField);
        if(updateEditor)_sourceValue=clean;
        if(!changed)return;
        await ValorComponenteChanged.InvokeAsync(clean);
        await OnClientChange.InvokeAsync(clean);
    }
    /// <summary>
    /// Builds a case-insensitive copy of Templates, then merges "name|html" entries separated by
    /// ";;". Later entries overwrite earlier ones. Example: "Sig|&lt;p&gt;Att&lt;/p&gt;;;Line"
    /// gives Sig→"&lt;p&gt;Att&lt;/p&gt;" and Line→"Line".
    /// </summary>
    private IReadOnlyDictionary<string,string> ParseTemplates()
    {
        var result=new Dictionary<string,string>(Templates,StringComparer.OrdinalIgnoreCase);
        if(string.IsNullOrWhiteSpace(TemplatesHtml))return result;
        foreach(var item in TemplatesHtml.Split(";;",StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries))
        {
            // Splitting into at most two parts keeps any further '|' characters inside the HTML; a
            // lone name uses the name itself as the snippet.
            var pair=item.Split('|',2,StringSplitOptions.TrimEntries);
            if(pair.Length>0&&pair[0].Length>0)result[pair[0]]=pair.Length>1?pair[1]:pair[0];
        }
        return result;
    }
    /// <summary>
    /// Example: "PNG, jpg;.Gif;.png" gives ".png", ".jpg", ".gif". A string with no usable entries
    /// falls back to the built-in list.
    /// </summary>
    private static string[] ParseExtensions(string value)
    {
        var result=value.Split([';',','],StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries).Select(NormalizeExtension).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        return result.Length>0?result:[".png",".jpg",".jpeg",".gif",".webp",".bmp"];
    }
    /// <summary>
    /// Adds a leading dot when missing and lower-cases with the invariant culture, so "PNG" and
    /// ".png" compare equal.
    /// </summary>
    private static string NormalizeExtension(string value)=>value.StartsWith('.')?value.ToLowerInvariant():"."+value.ToLowerInvariant();
    /// <summary>
    /// Each tag becomes a space, entities are decoded, non-breaking spaces become spaces and the
    /// ends are trimmed. Example: "&lt;p&gt;a&lt;/p&gt;&lt;p&gt;b&lt;/p&gt;" becomes " a  b ",
    /// which counts 4 characters.
    /// </summary>
    private static int PlainLength(string html)=>System.Net.WebUtility.HtmlDecode(Regex.Replace(html,"<[^>]+>"," ")).Replace('\u00A0',' ').Trim().Length;
    /// <summary>
    /// Measures text the same way PlainLength does. Under the limit, the original HTML is returned
    /// untouched; over it, only the first maximum characters survive, HTML-encoded, with all tags
    /// removed.
    /// </summary>
    private static string TruncateHtmlText(string html,int maximum)
    {
        var text=System.Net.WebUtility.HtmlDecode(Regex.Replace(html,"<[^>]+>"," ")).Replace('\u00A0',' ').Trim();
        return text.Length<=maximum?html:System.Net.WebUtility.HtmlEncode(text[..maximum]);
    }

/// <summary>
/// DependencyActive feeds the required rule, so the message store is re-evaluated whenever the
/// dependency toggles the field.
/// </summary>
protected override Task OnDependencyStateChangedAsync()
    {
        RefreshValidation();
        return Task.CompletedTask;
    }


    /// <summary>
    /// Reports messages under the bound expression's field when one is given, otherwise under this
    /// component's ValorComponente. Handlers are moved only when the context or field actually
    /// changes.
    /// </summary>
    private void RegisterFormValidation()
    {
        var field=ValorComponenteExpression!=null
            ?FieldIdentifier.Create(ValorComponenteExpression)
            :new FieldIdentifier(this,nameof(ValorComponente));
        // Detaching first prevents duplicate handlers and clears messages from the old context
        // before the new one is adopted.
        if(!ReferenceEquals(FormContext,_registeredContext)||!field.Equals(_validationField))
        {
            DetachFormValidation();
            _registeredContext=FormContext;
            _validationField=field;
            if(_registeredContext!=null)
            {
                _validationMessages=new ValidationMessageStore(_registeredContext);
                _registeredContext.OnValidationRequested+=ValidateForm;
                _registeredContext.OnFieldChanged+=ValidateField;
            }
        }
        // After a first validation request, every parameter update re-checks the required rule so
        // messages follow value changes made by the parent.
        if(_validationRequested)RefreshValidation();
    }

    /// <summary>
    /// A whole-form validation turns on ongoing validation and evaluates the required rule
    /// immediately.
    /// </summary>
    private void ValidateForm(object sender,ValidationRequestedEventArgs args)
    {
        _validationRequested=true;
        RefreshValidation();
    }

    private void ValidateField(object sender,FieldChangedEventArgs args)
    {
        // Changes to other fields in the same form are ignored.
        if(!args.FieldIdentifier.Equals(_validationField))return;
        _validationRequested=true;
        RefreshValidation();
    }

    /// <summary>
    /// Does nothing until a context is registered. Otherwise it rebuilds this field's single
    /// message and asks the form to refresh its validation display.
    /// </summary>
    private void RefreshValidation()
    {
        if(_validationMessages is null)return;
        _validationMessages.Clear();
        // A message is added only when the field is enabled by its dependency, required and empty;
        // a disabled field never blocks submission here.
        if(DependencyActive&&Obrigatoria&&!HasContent)_validationMessages.Add(_validationField,Localizer["common.required"]);
        _registeredContext.NotifyValidationStateChanged();
    }

    /// <summary>
    /// Unsubscribes both handlers and clears this field's messages from the old context so no stale
    /// error remains after switching forms or disposing.
    /// </summary>
    private void DetachFormValidation()
    {
        if(_registeredContext is null)return;
        _registeredContext.OnValidationRequested-=ValidateForm;
        _registeredContext.OnFieldChanged-=ValidateField;
        _validationMessages?.Clear();
        _registeredContext.NotifyValidationStateChanged();
        _validationMessages=null;
        _registeredContext=null;
        // Resetting the flag means a newly attached form shows no error until it validates again.
        _validationRequested=false;
    }

    /// <summary>
    /// Idempotent. Validation is detached even if JS cleanup fails, and the JS dispose runs only
    /// when initialization completed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if(_disposed)return;
        _disposed=true;
        DetachFormValidation();
        // A disconnected circuit or an unavailable JS runtime is ignored so that disposal always
        // completes.
        try{if(_initialized)await JS.InvokeVoidAsync("MIVEMEX_Core.htmlEditor.dispose",RootId);}
        catch(JSDisconnectedException){}
        catch(InvalidOperationException){}
    }

    /// <summary>
    /// Wraps the editor in FSFieldLayout, which receives the label, layout CSS classes and
    /// dependency wiring. The editor markup is passed as its ChildContent.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FSFieldLayout>(0);
        builder.AddComponentParameter(1,"DependencyToken",FieldDependencyToken);
        builder.AddComponentParameter(2,"DependencyChildren",FieldDependencyChildren);
        builder.AddComponentParameter(3,"DependencyValues",FieldDependencyValues);
        builder.AddComponentParameter(4,"DependencyResponse",FieldDependencyResponse);
        builder.AddComponentParameter(5,"DependencyEnabled",(bool?)DependencyActive);
        builder.AddComponentParameter(6,"DependencyChanged",EventCallback.Factory.Create<bool>(this,SetDependencyActiveAsync));
        builder.AddComponentParameter(7,"Id",EditorId);
        builder.AddComponentParameter(8,"ContainerId",ContainerId);
        builder.AddComponentParameter(9,"TextoComponente",TextoComponente);
        builder.AddComponentParameter(10,"Obrigatoria",Obrigatoria);
        builder.AddComponentParameter(11,"IDComponentePai",IDComponentePai);
        builder.AddComponentParameter(12,"ContainerCssClass",ContainerCssClass);
        builder.AddComponentParameter(13,"RowCssClass",RowCssClass);
        builder.AddComponentParameter(14,"LabelColumnCssClass",LabelColumnCssClass);
        builder.AddComponentParameter(15,"InputColumnCssClass",InputColumnCssClass);
        builder.AddComponentParameter(16,"LabelCssClass",LabelCssClass);
        builder.AddComponentParameter(17,"PosicaoTitulo",PosicaoTitulo);
        builder.AddComponentParameter(18,"Hidden",Hidden);
        builder.AddComponentParameter(19,"HiddenStyle",HiddenStyle);
        // BuildEditor continues the fixed sequence numbers from 21 in its own fragment, and
        // conditional blocks keep their own ranges so Blazor's diff stays stable when sections
        // appear or disappear.
        builder.AddAttribute(20,"ChildContent",(RenderFragment)BuildEditor);
        builder.CloseComponent();
    }

    private void BuildEditor(RenderTreeBuilder builder)
    {
        // The root exposes configuration to the client as data attributes. Booleans are written as
        // lower-case "true" or "false" strings.
        builder.OpenElement(21,"div");
        builder.AddAttribute(22,"id",RootId);
        builder.AddAttribute(23,"class",RootCssClass);
        builder.AddAttribute(24,"data-required",Obrigatoria.ToString().ToLowerInvariant());
        builder.AddAttribute(25,"data-max-length",MaxLength);
        builder.AddAttribute(26,"data-allow-source",AllowSource.ToString().ToLowerInvariant());
        builder.AddAttribute(27,"data-allow-upload",PermitirUploadImagem.ToString().ToLowerInvariant());
        builder.AddAttribute(28,"data-upload-mode",UsarUploadServidor?"server":"inline");
        // PastaUploadImagem is only rendered here; it plays no part in the server-side upload
        // path.
        builder.AddAttribute(29,"data-upload-folder",PastaUploadImagem);
        builder.AddAttribute(30,"data-upload-prefix",PrefixoImagem);
        builder.AddAttribute(31,"data-upload-max-kb",TamanhoMaximoUploadKB);
        builder.AddAttribute(32,"data-upload-extensions",string.Join(';',AllowedImageExtensions));
        builder.AddAttribute(33,"data-upload-fallback",EffectiveImageFallback.ToString().ToLowerInvariant());
        builder.AddAttribute(34,"data-clean-word",LimparHtmlWord.ToString().ToLowerInvariant());
        builder.AddAttribute(35,"data-drag-image",PermitirArrastarImagem.ToString().ToLowerInvariant());
        builder.AddAttribute(36,"data-toggle-ids",ComponenteFilho);
        // The scope attribute is added with no value.
        builder.AddAttribute(37,Scope);

        builder.OpenElement(38,"div");
        builder.AddAttribute(39,"class","fs-html-ribbon");
        builder.AddAttribute(40,Scope);

        builder.OpenElement(41,"div");
        builder.AddAttribute(42,"class","fs-html-ribbon-tabs");
        builder.AddAttribute(43,"role","tablist");
        builder.AddAttribute(44,Scope);
        builder.OpenElement(45,"button");
        builder.AddAttribute(46,"type","button");
        builder.AddAttribute(47,"class",TabClass("home"));
        builder.AddAttribute(48,"role","tab");
        builder.AddAttribute(49,"aria-selected",_activeTab=="home");
        builder.AddAttribute(50,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,()=>ActivateTab("home")));
        builder.AddAttribute(51,Scope);
        builder.AddContent(52,UI("Início"));
        builder.CloseElement();
        // The insert tab button exists only for the standard and full presets.
        if(AllowAdvanced)
        {
            builder.OpenElement(53,"button");
            builder.AddAttribute(54,"type","button");
            builder.AddAttribute(55,"class",TabClass("insert"));
            builder.AddAttribute(56,"role","tab");
            builder.AddAttribute(57,"aria-selected",_activeTab=="insert");
            builder.AddAttribute(58,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,()=>ActivateTab("insert")));
            builder.AddAttribute(59,Scope);
            builder.AddContent(60,UI("Inserir"));
            builder.CloseElement();
        }
        if(AllowSource)
        {
            builder.OpenElement(61,"button");
            builder.AddAttribute(62,"type","button");
            builder.AddAttribute(63,"class",TabClass("view"));
            builder.AddAttribute(64,"role","tab");
            builder.AddAttribute(65,"aria-selected",_activeTab=="view");
            builder.AddAttribute(66,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,()=>ActivateTab("view")));
            builder.AddAttribute(67,Scope);
            builder.AddContent(68,UI("Exibir"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(69,"\r\n            ");

        builder.OpenElement(70,"div");
        builder.AddAttribute(71,"class","fs-html-ribbon-panels");
        builder.AddAttribute(72,Scope);

        builder.OpenElement(73,"div");
        builder.AddAttribute(74,"class",PanelClass("home"));
        builder.AddAttribute(75,"role","tabpanel");
        builder.AddAttribute(76,Scope);
        builder.OpenElement(77,"div");
        builder.AddAttribute(78,"class","fs-html-ribbon-group");
        builder.AddAttribute(79,Scope);
        builder.OpenElement(80,"div");
        builder.AddAttribute(81,"class","fs-html-ribbon-tools");
        builder.AddAttribute(82,Scope);
        builder.OpenElement(83,"select");
        builder.AddAttribute(84,"class","fs-html-ribbon-select");
        builder.AddAttribute(85,"aria-label",UI("Estilo do texto"));
        builder.AddAttribute(86,"onchange",EventCallback.Factory.Create<ChangeEventArgs>(this,FormatChangedAsync));
        builder.AddAttribute(87,Scope);
        builder.OpenElement(88,"option");
        builder.AddAttribute(89,"value","p");
        builder.AddAttribute(90,Scope);
        builder.AddContent(91,UI("Parágrafo"));
        builder.CloseElement();
        builder.OpenElement(92,"option");
        builder.AddAttribute(93,"value","h1");
        builder.AddAttribute(94,Scope);
        builder.AddContent(95,UI("Título 1"));
        builder.CloseElement();
        builder.OpenElement(96,"option");
        builder.AddAttribute(97,"value","h2");
        builder.AddAttribute(98,Scope);
        builder.AddContent(99,UI("Título 2"));
        builder.CloseElement();
        builder.OpenElement(100,"option");
        builder.AddAttribute(101,"value","h3");
        builder.AddAttribute(102,Scope);
        builder.AddContent(103,UI("Título 3"));
        builder.CloseElement();
        builder.OpenElement(104,"option");
        builder.AddAttribute(105,"value","blockquote");
        builder.AddAttribute(106,Scope);
        builder.AddContent(107,UI("Citação"));
        builder.CloseElement();
        builder.OpenElement(108,"option");
        builder.AddAttribute(109,"value","pre");
        builder.AddAttribute(110,Scope);
        builder.AddContent(111,UI("Código"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(112,"div");
        builder.AddAttribute(113,"class","fs-html-ribbon-group-title");
        builder.AddAttribute(114,Scope);
        builder.AddContent(115,UI("Estilos"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(116,"\r\n                    ");
        // Each RibbonGroup call supplies command names, labels and icon classes; the command names
        // are passed unchanged to the JS command function.
        builder.AddContent(117,RibbonGroup("Fonte",new (string,string,string)[]{("bold","Negrito","bi bi-type-bold"),("italic","Itálico","bi bi-type-italic"),("underline","Sublinhar","bi bi-type-underline"),("strikeThrough","Tachado","bi bi-type-strikethrough")}));
        builder.AddMarkupContent(118,"\r\n                    ");
        builder.AddContent(119,RibbonGroup("Parágrafo",new (string,string,string)[]{("justifyLeft","Esquerda","bi bi-text-left"),("justifyCenter","Centro","bi bi-text-center"),("justifyRight","Direita","bi bi-text-right"),("removeFormat","Limpar","bi bi-eraser")}));
        builder.AddMarkupContent(120,"\r\n                    ");
        builder.AddContent(121,RibbonGroup("Listas e recuo",new (string,string,string)[]{("insertUnorderedList","Marcadores","bi bi-list-ul"),("insertOrderedList","Numerada","bi bi-list-ol"),("outdent","Diminuir","bi bi-text-indent-right"),("indent","Aumentar","bi bi-text-indent-left")}));
        builder.AddMarkupContent(122,"\r\n                    ");
        builder.AddContent(123,RibbonGroup("Histórico",new (string,string,string)[]{("undo","Desfazer","bi bi-arrow-counterclockwise"),("redo","Refazer","bi bi-arrow-clockwise")}));
        builder.CloseElement();

        // The insert panel holds link and image-URL actions, the file upload button when enabled,
        // and the table and rule group only for the full preset.
        if(AllowAdvanced)
        {
            builder.OpenElement(124,"div");
            builder.AddAttribute(125,"class",PanelClass("insert"));
            builder.AddAttribute(126,"role","tabpanel");
            builder.AddAttribute(127,Scope);
            builder.AddContent(128,ActionGroup("Links",new (string,string,string)[]{("link","Link","bi bi-link-45deg"),("unlink","Remover","bi bi-link")}));
            builder.AddMarkupContent(129,"\r\n                        ");
            builder.AddContent(130,ActionGroup("Imagens",new (string,string,string)[]{("imageUrl","Imagem URL","bi bi-image")}));
            // Rendering the upload button here is paired with the InputFile rendered further down
            // under the same flag.
            if(PermitirUploadImagem)
            {
                builder.OpenElement(131,"div");
                builder.AddAttribute(132,"class","fs-html-ribbon-group");
                builder.AddAttribute(133,Scope);
                builder.OpenElement(134,"div");
                builder.AddAttribute(135,"class","fs-html-ribbon-tools");
                builder.AddAttribute(136,Scope);
                builder.OpenElement(137,"button");
                builder.AddAttribute(138,"type","button");
                builder.AddAttribute(139,"class","fs-html-ribbon-btn");
                builder.AddAttribute(140,"title",UI("Inserir imagem de arquivo"));
                builder.AddAttribute(141,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,OpenImagePickerAsync));
                builder.AddAttribute(142,Scope);
                builder.AddMarkupContent(143,"<i class=\"bi bi-cloud-arrow-up\" aria-hidden=\"true\" b-pzkmfb2jg9></i>");
                builder.OpenElement(144,"span");
                builder.AddAttribute(145,Scope);
                builder.AddContent(146,UI("Upload"));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(147,"div");
                builder.AddAttribute(148,"class","fs-html-ribbon-group-title");
                builder.AddAttribute(149,Scope);
                builder.AddContent(150,UI("Upload"));
                builder.CloseElement();
                builder.CloseElement();
            }
            if(AllowTables)
                builder.AddContent(151,ActionGroup("Estrutura",new (string,string,string)[]{("table","Tabela","bi bi-table"),("hr","Linha","bi bi-distribute-horizontal")}));
            builder.CloseElement();
        }

        // The view panel, with its toggle between visual and raw HTML, exists only when the full
        // preset and MostrarVisualizacaoHtml are both on.
        if(AllowSource)
        {
            builder.OpenElement(152,"div");
            builder.AddAttribute(153,"class",PanelClass("view"));
            builder.AddAttribute(154,"role","tabpanel");
            builder.AddAttribute(155,Scope);
            builder.OpenElement(156,"div");
            builder.AddAttribute(157,"class","fs-html-ribbon-group");
            builder.AddAttribute(158,Scope);
            builder.OpenElement(159,"div");
            builder.AddAttribute(160,"class","fs-html-ribbon-tools");
            builder.AddAttribute(161,Scope);
            builder.OpenElement(162,"button");
            builder.AddAttribute(163,"type","button");
            builder.AddAttribute(164,"class","fs-html-ribbon-btn");
            builder.AddAttribute(165,"title",UI("Alternar código HTML"));
            builder.AddAttribute(166,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,ToggleSourceAsync));
            builder.AddAttribute(167,Scope);
            builder.AddMarkupContent(168,"<i class=\"bi bi-code-slash\" aria-hidden=\"true\" b-pzkmfb2jg9></i>");
            builder.OpenElement(169,"span");
            builder.AddAttribute(170,Scope);
            builder.AddContent(171,UI("Código HTML"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(172,"div");
            builder.AddAttribute(173,"class","fs-html-ribbon-group-title");
            builder.AddAttribute(174,Scope);
            builder.AddContent(175,UI("Modo"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(176,"\r\n                        ");
            builder.OpenElement(177,"div");
            builder.AddAttribute(178,"class","fs-html-ribbon-group");
            builder.AddAttribute(179,Scope);
            builder.OpenElement(180,"div");
            builder.AddAttribute(181,"class","fs-html-ribbon-note");
            builder.AddAttribute(182,Scope);
            builder.OpenElement(183,"strong");
            builder.AddAttribute(184,Scope);
            builder.AddContent(185,UI("Visual e código"));
            builder.CloseElement();
            builder.OpenElement(186,"span");
            builder.AddAttribute(187,Scope);
            builder.AddContent(188,UI("Alterne entre a edição visual e o HTML sanitizado."));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(189,"div");
            builder.AddAttribute(190,"class","fs-html-ribbon-group-title");
            builder.AddAttribute(191,Scope);
            builder.AddContent(192,UI("Exibição"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // The template selector appears only when at least one template resolves. Reusing sequence
        // numbers inside the loop is the normal Blazor pattern for repeated elements.
        if(ResolvedTemplates.Count>0)
        {
            builder.OpenElement(193,"div");
            builder.AddAttribute(194,"class","fs-html-template-bar");
            builder.AddAttribute(195,Scope);
            builder.OpenElement(196,"select");
            builder.AddAttribute(197,"class","form-select form-select-sm");
            builder.AddAttribute(198,"aria-label",UI("Inserir template"));
            builder.AddAttribute(199,"onchange",EventCallback.Factory.Create<ChangeEventArgs>(this,TemplateChangedAsync));
            builder.AddAttribute(200,Scope);
            builder.OpenElement(201,"option");
            builder.AddAttribute(202,"value");
            builder.AddAttribute(203,Scope);
            builder.AddContent(204,UI("Selecione um template"));
            builder.CloseElement();
            foreach(var template in ResolvedTemplates)
            {
                builder.OpenElement(205,"option");
                builder.AddAttribute(206,"value",template.Key);
                builder.AddAttribute(207,Scope);
                builder.AddContent(208,template.Key);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(209,"div");
        builder.AddAttribute(210,"class","fs-html-workspace");
        builder.AddAttribute(211,Scope);
        builder.OpenElement(212,"div");
        builder.AddAttribute(213,"id",EditorId);
        builder.AddAttribute(214,"class","fs-html-editor-surface");
        // A disabled dependency makes the surface non-editable; the ExecuteAsync, ActionAsync,
        // input and update handlers also bail out in that state.
        builder.AddAttribute(215,"contenteditable",DependencyActive?"true":"false");
        builder.AddAttribute(216,"role","textbox");
        builder.AddAttribute(217,"aria-multiline","true");
        builder.AddAttribute(218,"aria-required",Obrigatoria);
        builder.AddAttribute(219,"data-placeholder",ResolvedPlaceholder);
        builder.AddAttribute(220,"style",EditorStyle);
        // The surface stays in the DOM while hidden in source mode, so its id remains valid for JS
        // calls.
        builder.AddAttribute(221,"hidden",_sourceMode);
        builder.AddAttribute(222,"oninput",EventCallback.Factory.Create<ChangeEventArgs>(this,HandleInputAsync));
        builder.AddAttribute(223,Scope);
        builder.CloseElement();
        if(AllowSource)
        {
            builder.OpenElement(224,"textarea");
            builder.AddAttribute(225,"id",SourceId);
            builder.AddAttribute(226,"class","fs-html-source form-control");
            builder.AddAttribute(227,"spellcheck","false");
            builder.AddAttribute(228,"style",EditorStyle);
            builder.AddAttribute(229,"hidden",!_sourceMode);
            builder.AddAttribute(230,"value",_sourceValue);
            builder.AddAttribute(231,"oninput",EventCallback.Factory.Create<ChangeEventArgs>(this,SourceChangedAsync));
            // Marks value as updated by oninput, so Blazor treats the textarea like a bound input
            // and does not revert the user's typing on re-render.
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(232,Scope);
            builder.CloseElement();
        }
        // Named hidden textarea that carries the sanitized value, so it is posted with the
        // surrounding form.
        builder.OpenElement(233,"textarea");
        builder.AddAttribute(234,"id",HiddenId);
        builder.AddAttribute(235,"name",HiddenId);
        builder.AddAttribute(236,"class","fs-html-hidden");
        builder.AddAttribute(237,Scope);
        builder.AddContent(238,SanitizedValue);
        builder.CloseElement();
        builder.AddMarkupContent(239,"\r\n            ");
        // Its content is "content" or empty, so the browser's required check on this element
        // mirrors HasContent for the composite validation set up in OnAfterRenderAsync.
        builder.OpenElement(240,"textarea");
        builder.AddAttribute(241,"id",HiddenId+"_validation");
        builder.AddAttribute(242,"class","visually-hidden fs-composite-validation");
        builder.AddAttribute(243,"tabindex","-1");
        builder.AddAttribute(244,"aria-hidden","true");
        builder.AddAttribute(245,"required",Obrigatoria);
        builder.AddAttribute(246,"aria-describedby",FeedbackReference);
        builder.AddAttribute(247,"data-val-required",RequiredAttribute);
        builder.AddAttribute(248,Scope);
        builder.AddContent(249,HasContent?"content":"");
        builder.CloseElement();
        if(PermitirUploadImagem)
        {
            // InputFile gets its id, accept list and busy state from ImageInputAttributes, so
            // OpenImagePickerAsync can click it by FileId.
            builder.OpenComponent<InputFile>(250);
            builder.AddComponentParameter(251,"OnChange",EventCallback.Factory.Create<InputFileChangeEventArgs>(this,ImageSelectedAsync));
            builder.AddMultipleAttributes(252,ImageInputAttributes);
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.AddMarkupContent(253,"\r\n        ");

        builder.OpenElement(254,"div");
        builder.AddAttribute(255,"class","fs-html-footer");
        builder.AddAttribute(256,Scope);
        builder.OpenElement(257,"span");
        builder.AddAttribute(258,"id",StatusId);
        builder.AddAttribute(259,"class",StatusCssClass);
        builder.AddAttribute(260,Scope);
        builder.AddContent(261,StatusText);
        builder.CloseElement();
        builder.OpenElement(262,"span");
        builder.AddAttribute(263,"id",CounterId);
        // A null class when the counter is enabled makes Blazor omit the attribute; the counter is
        // hidden by class rather than removed so its id always exists.
        builder.AddAttribute(264,"class",!MostrarContadorCaracteres?"fs-html-hidden":null);
        builder.AddAttribute(265,Scope);
        // Counts plain text as PlainLength measures it, formatted with the localizer's culture,
        // with " / max" appended only when a limit is set.
        builder.AddContent(266,string.Format(Localizer.Culture,UI("{0} caractere(s)"),PlainTextLength));
        builder.AddContent(267,MaxLength>0?$" / {MaxLength}":null);
        builder.CloseElement();
        builder.CloseElement();

        // Feedback is rendered only for required fields; its id is the one referenced by
        // aria-describedby on the validation textarea.
        if(Obrigatoria)
        {
            builder.OpenElement(268,"div");
            builder.AddAttribute(269,"id",FeedbackId);
            builder.AddAttribute(270,"class",FeedbackCssClass);
            builder.AddAttribute(271,Scope);
            builder.AddContent(272,FeedbackText);
            builder.CloseElement();
        }
        if(MostrarVisualizacaoHtml)
        {
            builder.OpenElement(273,"div");
            builder.AddAttribute(274,"class","fs-html-preview");
            builder.AddAttribute(275,"aria-label",UI("Visualização segura"));
            builder.AddAttribute(276,Scope);
            // MarkupString emits SanitizedValue without encoding; when SanitizarHtml is false,
            // that is the stored value unchanged.
            builder.AddContent(277,(MarkupString)SanitizedValue);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
