/*
 * Runs the plug-in in a test World one frame at a time and checks what a player would see or what
 * the ship stores. Host builds the World, can put a design on the ship's ZDO before the first
 * frame, and turns each key press or button click into exactly one Engine.Frame, because the key
 * or click is taken during that frame only. Results are read from four places: the players'
 * m_messages, GUI.Drawn from the last Repaint pass, the design string on the ship's ZDO and the
 * SailTracker's Shown string. ZDOMan.SetSessionID and ZDO owners are switched so that other peers
 * can be played.
 */
using System;
using Sailwright.Game;
using Sailwright.Host;
using Sailwright.UI;
using UnityEngine;
using Xunit;

namespace Sailwright.Tests
{
  /// <summary>The host's events, as the example host feeds them.</summary>
  internal static class Host
  {
    /// <summary>
    /// A valid seven-field version-1 design; ShipStartPaintsTheStoredDesign expects it to be shown
    /// unchanged, so normalising keeps it as it is.
    /// </summary>
    public const string Design = "v1|cross|#1F3A5F|#D4A017|raven|#121212|3";

    /// <summary>
    /// The design is written before the first frame, so after that one frame the sail already shows
    /// it; with null nothing is written and Stored reads the empty default.
    /// </summary>
    public static World Start(string stored = null)
    {
      var w = new World();
      if (stored != null) w.ShipView.GetZDO().Set(SailNet.DesignKey, stored);
      Engine.Frame();
      return w;
    }

    /// <summary>
    /// Input.Press only queues the key; this frame's Input.BeginFrame makes it a GetKeyDown for
    /// that frame alone.
    /// </summary>
    public static void Key(KeyCode key) { Input.Press(key); Engine.Frame(); }
    /// <summary>
    /// The click is matched in this frame's Layout pass and cleared at the frame's end, so a label
    /// that no enabled button shows is lost.
    /// </summary>
    public static void Click(string label) { GUI.Click(label); Engine.Frame(); }
    public static void Frames(int n) { for (; n > 0; n--) Engine.Frame(); }
    public static string Stored(World w) => w.ShipView.GetZDO().GetString(SailNet.DesignKey, "");
    public static string Shown(World w) => w.Ship.GetComponent<SailTracker>().Shown;
  }

  public class TextTests
  {
    [Fact]
    public void SeeThroughKeyTellsItsStateInEnglish()
    {
      var w = Host.Start();
      Host.Key(KeyCode.Y);
      Host.Key(KeyCode.Y);
      // The first press reports off and the second on, so see-through starts on in a new World;
      // each message carries its screen position, TopLeft here.
      Assert.Equal(new[] { "TopLeft: See-through sail: off", "TopLeft: See-through sail: on" }, w.Me.m_messages);
    }

    [Fact]
    public void TextsReachTheGameAndAnUnknownKeyStaysItself()
    {
      new World();
      Assert.Equal("Sun wheel", Localization.instance.Localize("$sailwright_emblem_sunwheel"));
      // The second argument is not what comes back: a key with no text returns as the key itself.
      Assert.Equal("sailwright_no_such_text", SailwrightText.L("sailwright_no_such_text", "x"));
    }
  }

  public class PainterTests
  {
    [Fact]
    public void PaintKeyAtTheHelmOpensThePainter()
    {
      Host.Start();
      Host.Key(KeyCode.P);
      Assert.True(PainterPanel.IsOpen);
      foreach (string label in new[] { "ᚱ  Sailwright: Karve  ᚱ", "Pattern", "Stripes", "Main colour", "Emblem", "Raven",
                                       "Emblem size", "Large", "Apply", "Vanilla sail", "Cancel" })
        Assert.Contains(label, GUI.Drawn);
      Assert.True(Cursor.visible);
      // Game code asking for the store sees the painter as one.
      Assert.True(StoreGui.IsVisible());
    }

    [Fact]
    public void APlayerWhoMayNotPaintIsToldSo()
    {
      var w = Host.Start();
      // Session 2 makes w.Other the local player, who may not paint this ship, and the refusal
      // goes to that player in the centre of the screen.
      ZDOMan.SetSessionID(2);
      Host.Key(KeyCode.P);
      Assert.False(PainterPanel.IsOpen);
      Assert.Equal(new[] { "Center: Only the ship's builder (or its first painter) and admins may paint this sail." }, w.Other.m_messages);
    }

    [Fact]
    public void DraggingThePainterWritesItsPosition()
    {
      Host.Start();
      Host.Key(KeyCode.P);
      GUI.Drag(40f, -30f);
      // The drag moves the window in this frame's Layout pass. Opened centred at (630, 220), the
      // window is 660 by 640 on 1920 by 1080, and the drag of (40, -30) moves it to (670, 190).
      Engine.Frame();
      // It opened centred on 1920 x 1080.
      Assert.Equal((670f, 190f), (SailwrightPlugin.PainterWindowX.Value, SailwrightPlugin.PainterWindowY.Value));
    }

    [Fact]
    public void EscClosesThePainterWithoutOpeningTheGameMenu()
    {
      Host.Start();
      Host.Key(KeyCode.P);
      Host.Key(KeyCode.Escape);
      Assert.False(PainterPanel.IsOpen);
      Assert.False(Menu.IsVisible());
      Assert.False(StoreGui.IsVisible());
      // Only a second Esc, with the painter already shut, opens the game's menu.
      Host.Key(KeyCode.Escape);
      Assert.True(Menu.IsVisible());
      // The game's menu holds the keyboard.
      Host.Key(KeyCode.P);
      Assert.False(PainterPanel.IsOpen);
    }

    [Fact]
    public void CancelWalkingAwayAndGameMenusCloseAndRevert()
    {
      var w = Host.Start();
      var helm = new Vector3(0f, 0f, 0f);
      // Three ways to leave: the Cancel button; letting go of the helm and walking 30 units away;
      // and the inventory showing for one frame.
      foreach (Action leave in new Action[]
      {
        () => Host.Click("Cancel"),
        () => { w.Me.m_controlledShip = null; w.Me.transform.position = new Vector3(30f, 0f, 0f); Engine.Frame(); },
        () => { InventoryGui.m_visible = true; Engine.Frame(); InventoryGui.m_visible = false; },
      })
      {
        w.Me.transform.position = helm;
        Host.Key(KeyCode.P);
        Host.Click("Checker");
        // Fifteen frames are enough for the preview to reach the sail, as the preview test below
        // shows.
        Host.Frames(15);
        Assert.StartsWith("v1|checker|", Host.Shown(w));
        leave();
        Assert.False(PainterPanel.IsOpen);
        Assert.Equal("", Host.Shown(w));
      }
    }

    [Fact]
    public void PicksPreviewOnTheSailAMomentAfterTheLastEdit()
    {
      var w = Host.Start();
      Host.Key(KeyCode.P);
      Host.Click("Stripes");
      Host.Click("#1F3A5F");
      // A bad hex stays in its field and leaves the colour as it was.
      GUI.Type(2, "#12");
      Engine.Frame();
      Host.Frames(15);
      Assert.Contains("#12", GUI.Drawn);
      Assert.Equal("v1|stripes|#1F3A5F|#8B0000|none|#121212|2", Host.Shown(w));

      GUI.Type(2, "#D4A017");
      Engine.Frame();
      Host.Click("Raven");
      Host.Click("Large");
      // Counted from the last edit, 10 frames are too few and 15 are enough, so the preview
      // follows that edit by more than 10 and at most 15 frames.
      Host.Frames(10);
      Assert.Equal("v1|stripes|#1F3A5F|#8B0000|none|#121212|2", Host.Shown(w));
      Host.Frames(5);
      Assert.Equal("v1|stripes|#1F3A5F|#D4A017|raven|#121212|3", Host.Shown(w));
      Assert.Equal("", Host.Stored(w));
    }
  }

  public class JobTests
  {
    [Fact]
    public void HelmPromptShowsOnlyWhereThePlayerMayPaint()
    {
      var w = Host.Start();
      Assert.Equal("[<color=yellow><b>E</b></color>] Steer\n[<color=yellow><b>P</b></color>] Paint sail", w.Helm.GetHoverText());
      ZDOMan.SetSessionID(2);
      Assert.DoesNotContain("Paint sail", w.Helm.GetHoverText());
      ZDOMan.SetSessionID(1);
      w.Me.m_controlledShip = null;
      w.Me.transform.position = new Vector3(5f, 0f, 0f);
      Assert.DoesNotContain("Paint sail", w.Helm.GetHoverText());
    }

    [Fact]
    public void ShipStartPaintsTheStoredDesign()
    {
      var w = Host.Start(Host.Design);
      Assert.Equal(Host.Design, Host.Shown(w));
      // The painted sail gets its own material instead of the game's shared one, with a 512-pixel
      // texture at the starting size.
      Assert.NotSame(w.SailMaterial, w.Sail.sharedMaterial);
      Assert.Equal(512, w.Sail.sharedMaterial.mainTexture.width);
    }

    [Fact]
    public void ApplyStoresTheDesignAndSaysSo()
    {
      var w = Host.Start();
      Host.Key(KeyCode.P);
      Host.Click("Saltire");
      Host.Click("Apply");
      Assert.False(PainterPanel.IsOpen);
      Assert.Equal("v1|saltire|#F2E6C8|#8B0000|none|#121212|2", Host.Stored(w));
      // The builder's own ship needs no claim.
      Assert.Equal(0L, SailNet.Claim(w.Ship));
      Host.Frames(400);
      Assert.Equal(new[] { "TopLeft: Sail painted." }, w.Me.m_messages);
      Assert.Equal(Host.Stored(w), Host.Shown(w));
    }

    [Fact]
    public void ApplyAfterLosingLeaveIsRefusedInThePainter()
    {
      var w = Host.Start();
      Host.Key(KeyCode.P);
      // Making someone else the builder while the painter is open takes away the player's leave
      // before Apply.
      w.Ship.GetComponent<Piece>().SetCreator(2002);
      Host.Click("Apply");
      Host.Frames(1);
      Assert.True(PainterPanel.IsOpen);
      Assert.Contains("You may no longer paint this sail.", GUI.Drawn);
      Assert.Equal("", Host.Stored(w));
    }

    [Fact]
    public void TheOwnerRefusesOthersAndLetsAFirstPainterClaimAShipWithNoBuilder()
    {
      var w = Host.Start();
      ZDOMan.SetSessionID(2);
      SailNet.Request(w.Ship, Host.Design);
      Assert.Equal("", Host.Stored(w));

      // An admin-list entry for 2002 lets the same request through, and an admin's paint makes no
      // claim.
      w.Net.m_adminList.Add("Steam_2002");
      SailNet.Request(w.Ship, Host.Design);
      Assert.Equal(Host.Design, Host.Stored(w));
      Assert.Equal(0L, SailNet.Claim(w.Ship));

      w.Net.m_adminList.Clear();
      // Creator 0 leaves the ship with no builder, so this request from 2002 claims it, and player
      // 1 may then no longer paint.
      w.Ship.GetComponent<Piece>().SetCreator(0);
      SailNet.Request(w.Ship, "v1|solid|#1F3A5F|#D4A017|none|#121212|1");
      Assert.Equal(2002L, SailNet.Claim(w.Ship));
      ZDOMan.SetSessionID(1);
      Assert.False(SailNet.LocalMayPaint(w.Ship));
    }

    [Fact]
    public void OnlyTheBuilderTheFirstPainterAndAdminsMayPaint()
    {
      var w = new World();
      // MayPaint takes the ship, a player ID and an admin flag: builder 1001 may paint; 2002 may
      // only as an admin; ID 0 may not; and with no ship nobody may, admin or not.
      Assert.True(SailNet.MayPaint(w.Ship, 1001, false));
      Assert.False(SailNet.MayPaint(w.Ship, 2002, false));
      Assert.True(SailNet.MayPaint(w.Ship, 2002, true));
      Assert.False(SailNet.MayPaint(w.Ship, 0, false));
      Assert.False(SailNet.MayPaint(null, 1001, true));
      // With no builder, anyone may paint until a claim is stored; after that only the claimant
      // may, and 1001 is refused.
      w.Ship.GetComponent<Piece>().SetCreator(0);
      Assert.True(SailNet.MayPaint(w.Ship, 2002, false));
      w.ShipView.GetZDO().Set(SailNet.ClaimKey, 2002L);
      Assert.False(SailNet.MayPaint(w.Ship, 1001, false));
      Assert.True(SailNet.MayPaint(w.Ship, 2002, false));
    }

    [Fact]
    public void ARequestNobodyTakesTimesOut()
    {
      var w = Host.Start();
      const string notTaken = "Center: The ship did not take the paint. Whoever is sailing her may not have Sailwright.";
      // Peer 3 now owns the ship's ZDO and never answers, so the not-taken notice comes after more
      // than 300 and at most 400 frames, and the preview reverts.
      w.ShipView.GetZDO().SetOwner(3);
      Host.Key(KeyCode.P);
      Host.Click("Checker");
      Host.Click("Apply");
      Assert.StartsWith("v1|checker|", Host.Shown(w));
      Host.Frames(300);
      Assert.DoesNotContain(notTaken, w.Me.m_messages);
      Host.Frames(100);
      Assert.Contains(notTaken, w.Me.m_messages);
      Assert.Equal("", Host.Shown(w));

      // With the painter open again on that ship, the preview belongs to the new edit and stays.
      Host.Click("Apply");
      Host.Key(KeyCode.P);
      Host.Click("Cross");
      Host.Frames(400);
      Assert.StartsWith("v1|cross|", Host.Shown(w));
    }

    [Fact]
    public void ARequestForAShipThatIsGoneIsDroppedQuietly()
    {
      var w = Host.Start();
      w.ShipView.GetZDO().SetOwner(3);
      Host.Key(KeyCode.P);
      Host.Click("Apply");
      // The ship is destroyed while its request waits on owner 3, so after 400 frames no not-taken
      // notice has come and Sail painted is the only message.
      UnityEngine.Object.Destroy(w.Ship.gameObject);
      Host.Frames(400);
      Assert.Equal(new[] { "TopLeft: Sail painted." }, w.Me.m_messages);
    }

    [Fact]
    public void VanillaSailPutsTheGamesSailBack()
    {
      var w = Host.Start(Host.Design);
      Host.Key(KeyCode.P);
      Host.Click("Vanilla sail");
      Assert.Equal("", Host.Stored(w));
      Assert.Same(w.SailMaterial, w.Sail.sharedMaterial);
    }

    [Fact]
    public void SeeThroughWaitsForTheScenesShaderAndTakesTheOpacity()
    {
      var w = Host.Start();
      Assert.Same(w.SailMaterial, w.Sail.sharedMaterial);
      // The sail keeps the game's material until the scene's Custom/LitParticles shader exists;
      // the next frame switches it.
      w.LoadScene();
      Engine.Frame();
      Assert.Equal("Custom/LitParticles", w.Sail.sharedMaterial.shader.name);
      // Alpha starts at 0.2, and setting SeeThroughIntensity changes the material's alpha at once,
      // with no frame in between.
      Assert.Equal(0.2f, w.Sail.sharedMaterial.GetColor("_Color").a);
      SailwrightPlugin.SeeThroughIntensity.Value = 0.5f;
      Assert.Equal(0.5f, w.Sail.sharedMaterial.GetColor("_Color").a);
      Host.Key(KeyCode.Y);
      Assert.Same(w.SailMaterial, w.Sail.sharedMaterial);
    }

    [Fact]
    public void ANewTextureSizeRepaintsEveryTrackedSail()
    {
      var w = Host.Start(Host.Design);
      // One frame after the size changes, the sail is repainted at 256 and only one texture is
      // alive, so the 512 texture was released.
      SailwrightPlugin.TextureSize.Value = 256;
      Engine.Frame();
      Assert.Equal(256, w.Sail.sharedMaterial.mainTexture.width);
      Assert.Equal(1, SailTextures.LiveTextures);
    }

    [Fact]
    public void UnloadingUndoesThePatchesAndDropsTheTextures()
    {
      var w = Host.Start(Host.Design);
      // Destroying w.Plugin releases every texture and takes the paint line off the helm prompt.
      UnityEngine.Object.Destroy(w.Plugin);
      Assert.Equal(0, SailTextures.LiveTextures);
      Assert.Equal("[<color=yellow><b>E</b></color>] Steer", w.Helm.GetHoverText());
    }
  }
}
