using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using System.ComponentModel;

namespace MIVEMEX.Core.Models;

/// <summary>Define uma etapa de um <c>&lt;fs-wizard&gt;</c>.</summary>
/// <param name="Title">Rótulo exibido no passo da navegação e na barra compacta.</param>
/// <param name="Content">Corpo da etapa renderizado dentro do painel do wizard.</param>
/// <param name="Subtitle">Descrição curta abaixo do rótulo do passo.</param>
/// <param name="Icon">Classe de ícone exibida no indicador do passo.</param>
/// <param name="Validate">Quando <c>true</c>, valida campos internos obrigatórios antes de avançar.</param>
/// <param name="Disabled">Mantém a etapa visível, porém indisponível para avanço.</param>
/// <param name="CssClass">Classe CSS adicional aplicada somente ao conteúdo da etapa.</param>
/// <param name="EditContext">Contexto opcional para validar somente os campos desta etapa.</param>
/// <param name="ValidateAsync">Validação assíncrona adicional antes da saída da etapa.</param>
public sealed record FSWizardStepDefinition(string Title,
    RenderFragment Content,
    string? Subtitle = null,
    string Icon = "bi bi-circle",
    bool Validate = true,
    bool Disabled = false,
    string? CssClass = null,
    [property: Description("Contexto de formulário exclusivo da etapa; evita validar antecipadamente os campos de outras etapas.")] EditContext? EditContext = null,
    [property: Description("Validação assíncrona adicional da etapa; false impede avançar ou concluir, sem impedir o retorno.")] Func<Task<bool>>? ValidateAsync = null)
{
    /// <summary>Título do passo.</summary>
    public string Titulo => Title;

    /// <summary>Descrição do passo (exibida abaixo do indicador).</summary>
    public string? Subtitulo => Subtitle;

    /// <summary>Ícone do passo.</summary>
    public string Icone => Icon;

    /// <summary>Indica se devem ser validados os campos obrigatórios do passo.</summary>
    public bool ValidarCamposObrigatorios => Validate;

    /// <summary>Indica se o passo está desativado.</summary>
    public bool Desabilitada => Disabled;

    /// <summary>CssClass adicional aplicada ao conteúdo do passo.</summary>
    public string? StepCssClass => CssClass;
}
