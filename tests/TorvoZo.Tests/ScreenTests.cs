/*
 * Tests the overlay a station adds to the container window: the row tints, flame images and status
 * part under the grid root, the Light/Douse power button, and a heat tint that follows a run
 * through its cool-down. Each test places a fresh station with the World helpers, drives it with
 * clicks and simulated frames, and then reads the UI back through the static properties below.
 * Those properties look the overlay up again on every read, so an assert always sees the overlay
 * that is current at that moment.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static TorvoZo.Tests.World;

namespace TorvoZo.Tests;

public class ScreenTests
{
    private static Color HeatColor => Overlay.Find("EP_Heat").GetComponent<Image>().color;
    private static string Label => Power.GetComponentInChildren<TMP_Text>().text;
    /// <summary>
    /// Passing true includes inactive elements, so the count also covers cells that a single-row
    /// view hides; tests filter on activeSelf when only the visible cells matter.
    /// </summary>
    private static InventoryElement[] Elements => Gui.ContainerGrid.m_gridRoot.GetComponentsInChildren<InventoryElement>(true);

    /// <summary>
    /// Each channel is rounded to two decimals before comparing, so tints computed at run time can
    /// match the literals without exact float equality.
    /// </summary>
    private static void AssertColor(float r, float g, float b, float a, Color c) =>
        Assert.Equal((r, g, b, a), (float.Round(c.r, 2), float.Round(c.g, 2), float.Round(c.b, 2), float.Round(c.a, 2)));

    [Fact]
    public void OpeningABoxBuildsTheOverlayAndAPowerButtonThatLightsIt()
    {
        Station s = Place("smelter");
        s.Open();
        // Index 0 makes the overlay the first child of the grid root, so it is drawn beneath the
        // inventory cells.
        Assert.Equal(0, Overlay.GetSiblingIndex());
        Transform heat = Overlay.Find("EP_Heat");
        Assert.Equal(new[] { "EP_Flames2", "EP_Flames", "EP_Flames3" }, heat.Cast<Transform>().Select(t => t.name));
        string[] parts = Overlay.Cast<Transform>().Select(t => t.name).ToArray();
        // Several parts share one name, so they are counted by name: eight row tints, four flames
        // and one status part.
        Assert.Equal((8, 4, 1), (parts.Count(n => n == "EP_RowTint"), parts.Count(n => n == "EP_Flame"), parts.Count(n => n == "EP_Status")));
        Assert.Equal("firepit", Overlay.Find("EP_Flame").GetComponent<Image>().sprite.name);
        // With an empty box the button reads Light but stays disabled; the heat tint below is the
        // unlit one.
        Assert.Equal(("Light", false), (Label, Power.interactable));
        AssertColor(0.08f, 0.08f, 0.08f, 0.38f, HeatColor);

        Give("CopperOre", 4); Give("Coal", 10);
        Gui.m_stackAllButton.Click();
        // The short run lets the overlay refresh after Place Stacks before the button states are
        // read.
        Run(0.2f);
        Assert.True(Power.interactable);
        Assert.True(Gui.m_takeAllButton.interactable);
        Power.Click();
        Run(5f);
        Assert.Equal(("Douse", false, ""), (Label, Gui.m_takeAllButton.interactable, Status));
        AssertColor(1f, 0.36f, 0.08f, 0.27f, HeatColor);

        Power.Click();
        // At 85% of the cool-down, stepped in half-second frames, the tint is partway back, so its
        // red channel lies strictly between the unlit and lit values. A further 20% (105% in all)
        // passes the end, which restores the unlit tint and re-enables Take All.
        Run(StationConfig.CoolDownSeconds.Value * 0.85f, 0.5f);
        Color cooling = HeatColor;
        Assert.True(cooling.r > 0.08f && cooling.r < 1f);
        Run(StationConfig.CoolDownSeconds.Value * 0.2f, 0.5f);
        AssertColor(0.08f, 0.08f, 0.08f, 0.38f, HeatColor);
        Assert.True(Gui.m_takeAllButton.interactable);

        Gui.CloseContainer();
        Run(0.2f);
        Assert.Null(Overlay);
        Assert.Null(Power);
        // Opening a plain chest while a station window is up must also tear down the overlay and
        // the power button.
        Station chest = Place("piece_chest_wood");
        s.Open();
        Assert.NotNull(Overlay);
        chest.Go.GetComponent<Container>().Interact(Me, false, false);
        Run(0.2f);
        Assert.Null(Overlay);
        Assert.Null(Power);
        Assert.Equal(10, Elements.Length);
    }

    [Fact]
    public void RefinerySpotsShowOneRowTheMainViewIsDimmedAndPalettesFollowTheStation()
    {
        Station r = Place("eitrrefinery");
        // The fuel spot opens a Sap-only view: the title names the view, there is no power button,
        // and its four visible cells all belong to row 1 yet sit at the top-left anchor (35, -35).
        r.Open(r.Smelter.m_addWoodSwitch);
        Assert.Equal("Eitr Refinery: Sap", Gui.m_containerName.text);
        Assert.Null(Power);
        InventoryElement[] shown = Elements.Where(e => e.gameObject.activeSelf).ToArray();
        Assert.Equal(new[] { 1, 1, 1, 1 }, shown.Select(e => e.Position.y));
        Assert.Equal(new Vector2(35f, -35f), ((RectTransform)shown[0].transform).anchoredPosition);
        r.Open(r.Smelter.m_addOreSwitch);
        Assert.Equal("Eitr Refinery: Softtissue", Gui.m_containerName.text);
        Assert.Equal(new[] { 0, 0, 0, 0 }, Elements.Where(e => e.gameObject.activeSelf).Select(e => e.Position.y));
        Give("Softtissue", 2); Give("Sap", 2);
        Gui.m_stackAllButton.Click();
        r.Open(r.Smelter.m_addWoodSwitch);
        Gui.m_stackAllButton.Click();

        // The main view shows all twelve cells, with row 1 at its real place 70 units lower. Its
        // eight dim covers match the two locked rows of four.
        r.Open(r.Smelter.m_emptyOreSwitch);
        Assert.Equal("Eitr refinery", Gui.m_containerName.text);
        Assert.Equal(12, Elements.Count(e => e.gameObject.activeSelf));
        Assert.Equal(new Vector2(35f, -105f), ((RectTransform)Elements.First(e => e.Position.y == 1).transform).anchoredPosition);
        Transform dim = Gui.ContainerGrid.m_gridRoot.Find("EP_Dim");
        Assert.Equal(8, dim.childCount);
        r.Light();
        Run(5f);
        AssertColor(0.62f, 0.12f, 0.80f, 0.32f, HeatColor);
        Gui.CloseContainer();
        Run(0.2f);
        // Closing the window removes the dim covers again.
        Assert.Null(Gui.ContainerGrid.m_gridRoot.Find("EP_Dim"));

        Station f = Place("piece_FrostKiln");
        f.Load(("Ice", 4));
        f.Light();
        Run(5f);
        AssertColor(0.25f, 0.65f, 0.95f, 0.30f, HeatColor);
    }
}
