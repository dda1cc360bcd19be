/*
 * Builds the console's page shell directly into a render tree: a sidebar with brand markup, a
 * summary link, policy-gated menu links, the current administrator block and a logout form, then a
 * main area holding the routed page Body, followed by an error banner. Sequence numbers rise
 * through the tree, and AddPolicyLink takes four consecutive numbers from the value it is given,
 * so its callers step by four and the next free number after the last link is 34.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using PilotGoskeyServer.Components.Shared;
using PilotGoskeyServer.Web;

namespace PilotGoskeyServer.Components.Layout;

/// <summary>Основной макет страниц консоли.</summary>
public class MainLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "shell");

        builder.OpenElement(2, "nav");
        builder.AddAttribute(3, "class", "sidebar");
        builder.AddMarkupContent(4, "<div class=\"brand\"><div class=\"brand-title\">Pilot-Goskey-Server</div>\r\n            <div class=\"brand-subtitle\">Подписание через Госключ</div></div>\r\n        ");

        builder.OpenComponent<NavLink>(5);
        builder.AddComponentParameter(6, "class", "nav-link");
        builder.AddComponentParameter(7, "href", "/");
        // NavLinkMatch.All marks the root link active only on the exact "/" address, not on every
        // page under it.
        builder.AddComponentParameter(8, "Match", NavLinkMatch.All);
        builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Сводка")));
        builder.CloseComponent();

        // Each call occupies sequence to sequence+3, for example 10 to 13, so the next call starts
        // at 14 and the last one (30) ends at 33; overlapping ranges would break render-tree
        // diffing.
        AddPolicyLink(builder, 10, AdminPolicies.JobsView, "/jobs", "Очередь");
        AddPolicyLink(builder, 14, AdminPolicies.UsersView, "/users", "Пользователи");
        AddPolicyLink(builder, 18, AdminPolicies.AdminsView, "/admins", "Администраторы");
        AddPolicyLink(builder, 22, AdminPolicies.SettingsView, "/settings", "Настройки");
        AddPolicyLink(builder, 26, AdminPolicies.AuditView, "/audit", "Журнал действий");
        AddPolicyLink(builder, 30, AdminPolicies.LogsView, "/logs", "Журнал службы");

        builder.AddMarkupContent(34, "\r\n        ");
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "sidebar-bottom");
        builder.OpenComponent<CurrentAdmin>(37);
        builder.CloseComponent();
        builder.AddMarkupContent(38, "\r\n            ");
        builder.OpenElement(39, "form");
        builder.AddAttribute(40, "method", "post");
        builder.AddAttribute(41, "action", "/logout");
        // Emits the antiforgery token field so the POST to /logout passes antiforgery validation.
        builder.OpenComponent<AntiforgeryToken>(42);
        builder.CloseComponent();
        builder.AddMarkupContent(43, "\r\n                <input type=\"hidden\" name=\"_handler\" value=\"logout\">\r\n                <button type=\"submit\" class=\"nav-link nav-button\">Выйти</button>");
        builder.CloseElement();
        builder.CloseElement();
        // Closes, in order, the form, the sidebar-bottom div and the nav.
        builder.CloseElement();

        builder.AddMarkupContent(44, "\r\n    ");
        builder.OpenElement(45, "main");
        builder.AddAttribute(46, "class", "content");
        builder.AddContent(47, Body);
        builder.CloseElement();

        builder.CloseElement();

        // Added after the shell div is closed, so the banner sits outside the sidebar and content
        // layout.
        builder.AddMarkupContent(48, "\r\n\r\n<div id=\"blazor-error-ui\">\r\n    Связь с сервером потеряна или произошла ошибка.\r\n    <a href class=\"reload\">Обновить страницу</a></div>");
    }

    /// <summary>Пункт меню, видимый только при выполнении политики доступа.</summary>
    private static void AddPolicyLink(RenderTreeBuilder builder, int sequence, string policy, string href, string title)
    {
        builder.AddMarkupContent(sequence, "\r\n        ");
        builder.OpenComponent<AuthorizeView>(sequence + 1);
        builder.AddComponentParameter(sequence + 2, "Policy", policy);
        // The authentication state argument is unused; AuthorizeView renders this fragment only
        // when the policy succeeds. The inner builder is a separate fragment, so its sequence
        // numbers restart at 0.
        builder.AddComponentParameter(sequence + 3, "Authorized", (RenderFragment<AuthenticationState>)(_ => link =>
        {
            link.OpenComponent<NavLink>(0);
            link.AddComponentParameter(1, "class", "nav-link");
            link.AddComponentParameter(2, "href", href);
            link.AddComponentParameter(3, "ChildContent", (RenderFragment)(content => content.AddContent(0, title)));
            link.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
