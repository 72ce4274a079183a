/*
 * Renders the menu for a signed-in user whose only role is vendas, then checks which entries
 * remain and which link is marked current.
 */
using MIVEMEX.Core.Components;
using MIVEMEX.Core.Models;

namespace MIVEMEX.Core.Tests;

public class NavigationTests : HostContext
{
    [Fact]
    public void Menu_trims_items_the_user_may_not_see_and_keeps_local_links()
    {
        var auth = AddAuthorization();
        auth.SetAuthorized("ana");
        auth.SetRoles("vendas");
        FSMenuEntry[] items =
        [
            new("Início", "/inicio"),
            new("Admin", "/admin", Roles: ["admin"]),
            new("Vendas", "/vendas") { PerfisPermitidos = "vendas;gerente" },
        ];
        // ActiveUrl differs from the entry in case, trailing slash and query, yet the /vendas
        // entry is still marked as the current page.
        var cut = Render<FSMenu>(p => p.Add(x => x.Itens, items).Add(x => x.ActiveUrl, "/Vendas/?aba=1"));

        var links = cut.FindAll(".navbar-nav a");
        Assert.Equal(["/inicio", "/vendas"], links.Select(link => link.GetAttribute("href")));
        Assert.Equal("page", links[1].GetAttribute("aria-current"));
    }
}
