/*
 * Draws the battle table on the canvas. DrawBattleTable draws, in paint order, the hero cards,
 * visible enemies, the mana pool and the dice, then outlines the legal targets of the selected
 * hero. Cards read combatants from _heroes and _enemies and face values and intents from _battle.
 * Dice come from the tray's displayed states and screen transforms, drawn as 2D quads over
 * DiceTrayRect. DrawHoverHint draws the pointer tooltip separately.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Die.Core.Combat;
using Godot;

namespace Die.Game;

// The battle table's drawing: the dice from the tray's overlay calls, the hero cards, the enemies
// with their intents, the mana pool, the selection's highlights and the hover hint.
public partial class Main
{
	/// <summary>
	/// Unit square centered on the origin; each die's face transform places it on screen.
	/// </summary>
	private static readonly Vector2[] FaceQuadCorners = { new(-.5f, -.5f), new(.5f, -.5f), new(.5f, .5f), new(-.5f, .5f) };

	private void DrawBattleTable()
	{
		// Draw order is paint order, so the dice drawn later sit above the cards.
		for (int index = 0; index < _heroes.Count; index++) DrawHeroCard(index);
		for (int index = 0; index < _enemies.Count; index++) if (IsEnemyVisible(index)) DrawEnemyCard(index);
		var mana = TableManaRect();
		DrawRect(mana, new Color(.12f, .13f, .18f));
		DrawTexture(UiIconTexture("mana"), new Rect2(mana.Position + new Vector2(4, 4), new Vector2(mana.Size.Y - 8, mana.Size.Y - 8)));
		DrawString(_font, new Vector2(mana.Position.X + mana.Size.Y, mana.GetCenter().Y + 6), UiFormat("Mana {0}", _battle.TotalMana), HorizontalAlignment.Left, -1, 16);
		// Die index i is hero index i, which is how the selected hero's die gets its white
		// outline; extra heroes or extra tray bodies go undrawn.
		for (int index = 0; index < Math.Min(_heroes.Count, _diceTray.BodyCount); index++) DrawTableDie(index);
		// Highlights are drawn only for a selected hero that is in range.
		if (_selectedHero < 0 || _selectedHero >= _heroes.Count) return;
		// Target ids come from the battle, and "mana" stands for the pool itself.
		var legal = _battle.GetValidTargetIds(_heroes[_selectedHero].Id).ToHashSet();
		var highlight = new Color("f0e68c");
		for (int index = 0; index < _heroes.Count; index++) if (legal.Contains(_heroes[index].Id)) DrawRect(HeroTargetRect(index), highlight, false, 2);
		for (int index = 0; index < _enemies.Count; index++) if (IsEnemyVisible(index) && legal.Contains(_enemies[index].Id)) DrawRect(EnemyRect(index), highlight, false, 2);
		if (legal.Contains("mana")) DrawRect(mana, highlight, false, 2);
	}

	/// <summary>Name, artwork, health and shield, and the current face's value, kind and rule at the card text size.</summary>
	private void DrawHeroCard(int index)
	{
		var hero = _heroes[index];
		var sizes = HeroCardTextPresets[_cardTextSize];
		var card = HeroTargetRect(index);
		var art = TableHeroArtworkRect(index);
		// The artwork is shifted by the hero's boss-impact offset while its size stays fixed.
		DrawTexture(LoadCachedTexture("res://art/heroes/" + hero.ClassId + ".png"), new Rect2(art.Position + HeroBossImpactOffset(hero.Id), art.Size));
		// Text runs to the right of the artwork with 4 px margins on both sides.
		float x = art.End.X + 4, width = card.End.X - x - 4;
		DrawString(_font, new Vector2(x, card.Position.Y + 4 + sizes.Name), UiText(hero.Name), HorizontalAlignment.Left, width, sizes.Name);
		DrawVitals(hero, TableHeroHealthBarRect(index), sizes.Small);
		// The battle's effective face wins over the die's own face; a dead hero, or one with no
		// face, shows no value or rule.
		if (hero.IsAlive && (_battle.GetEffectiveFace(hero.Id) ?? hero.Die.CurrentFace) is { } face)
		{
			int value = _battle.GetFaceValue(hero.Id);
			DrawString(_font, new Vector2(x, card.Position.Y + 8 + sizes.Name + sizes.Value), value.ToString(), HorizontalAlignment.Left, width, sizes.Value);
			// Only the lines after the first pass through UiText.
			var lines = FaceRuleDescription(face, value).Split('\n');
			float y = art.End.Y + 4 + sizes.Face;
			DrawString(_font, new Vector2(card.Position.X + 4, y), lines[0], HorizontalAlignment.Left, card.Size.X - 8, sizes.Face);
			// Each rule line moves down by the rule size plus 2 px.
			foreach (string line in lines.Skip(1)) DrawString(_font, new Vector2(card.Position.X + 4, y += sizes.Rule + 2), UiText(line), HorizontalAlignment.Left, card.Size.X - 8, sizes.Rule);
		}
		if (index == _selectedHero) DrawRect(card, Colors.White, false, 2);
	}

	/// <summary>Name, artwork, health and shield, and the intent: its face, value and the heroes it targets.</summary>
	private void DrawEnemyCard(int index)
	{
		var enemy = _enemies[index];
		var rect = EnemyRect(index);
		DrawTexture(EnemyArtwork(enemy), TableEnemyArtRect(rect));
		DrawString(_font, rect.Position + new Vector2(4, 14), UiText(enemy.Name), HorizontalAlignment.Left, rect.Size.X * .5f, 12);
		DrawVitals(enemy, new Rect2(rect.Position.X + 4, rect.End.Y - 14, rect.Size.X - 8, 10), 10);
		// A dead enemy, or one with no intent, shows only its name, art and vitals.
		if (!enemy.IsAlive || enemy.Intent is not { } intent) return;
		var icon = UiIconTexture(VisualIconForFace(intent));
		// An 18 px chip near the top right, 44 px in from the card's right edge, with the value
		// written just after it.
		var chip = new Rect2(rect.End.X - 44, rect.Position.Y + 4, 18, 18);
		DrawTexture(icon, chip);
		DrawString(_font, new Vector2(chip.End.X + 2, chip.End.Y - 3), _battle.GetIntentValue(enemy.Id).ToString(), HorizontalAlignment.Left, -1, 14);
		// Intent target ids become hero slot names, and ids that match no hero are dropped.
		var targets = _battle.GetIntentTargetIds(enemy.Id).Select(id => _heroes.FirstOrDefault(hero => hero.Id == id)).Where(hero => hero != null).Select(HeroSlotName);
		// The intent face, with its value replaced by the battle's computed value, leads the line,
		// followed by the targets, as in "face → slot → slot".
		DrawString(_font, new Vector2(rect.Position.X + 4, rect.Position.Y + 28), string.Join(" → ", targets.Prepend(FullFace(intent with { Value = _battle.GetIntentValue(enemy.Id) }))), HorizontalAlignment.Left, rect.Size.X * .5f, 10);
	}

	/// <summary>Health and shield written on the health bar.</summary>
	private void DrawVitals(Combatant unit, Rect2 bar, int size)
	{
		var vitals = PresentedVitals(unit);
		// The shield appears only when positive, as in "12/20  Shield 3".
		string text = vitals.Health + "/" + vitals.MaxHealth + (vitals.Shield > 0 ? "  " + UiText("Shield") + " " + vitals.Shield : "");
		DrawString(_font, new Vector2(bar.Position.X + 2, bar.End.Y - 1), text, HorizontalAlignment.Left, bar.Size.X - 4, size);
	}

	/// <summary>A die's up face as its screen quad in the tray, shaded by its light; the shown face fades in by the face blend.</summary>
	private void DrawTableDie(int index)
	{
		var die = _diceTray.GetDisplayedDieState(index);
		if (!die.Alive) return;
		var tray = DiceTrayRect();
		int up = _diceTray.UpFace(index);
		var transform = _diceTray.ScreenFaceTransform(index, up);
		// The face transform yields tray fractions that are scaled by the tray size; a corner
		// mapped to (0.5, 0.5) in a 1280×220 tray at the origin lands at (640, 110).
		var quad = FaceQuadCorners.Select(corner => tray.Position + transform * corner * tray.Size).ToArray();
		float light = _diceTray.FaceLight(index, up), blend = _diceTray.GetFaceBlend(index);
		// The die's base color is scaled by its face light, so faces turned away from the light
		// look darker.
		DrawColoredPolygon(quad, new Color(die.Color.R * light, die.Color.G * light, die.Color.B * light));
		// The face layer is drawn only while blending in and when the face index is in range.
		if (blend > 0 && die.FaceIndex < die.Faces.Count)
		{
			var face = die.Faces[die.FaceIndex];
			var center = (quad[0] + quad[2]) / 2;
			// Adding 0.5 to each corner gives UVs from 0 to 1, so the icon fills the quad.
			DrawColoredPolygon(quad, new Color(1, 1, 1, blend), FaceQuadCorners.Select(corner => corner + new Vector2(.5f, .5f)).ToArray(), face.Icon);
			// The value is centered in a 24 px box starting 12 px left of the quad center.
			DrawString(_font, center + new Vector2(-12, 6), face.Value, HorizontalAlignment.Center, 24, 16, new Color(1, 1, 1, blend));
			for (int keyword = 0; keyword < face.KeywordIcons.Count; keyword++)
				DrawTextureRectRegion(face.KeywordIcons[keyword], new Rect2(quad[3] + new Vector2(keyword * 12, -12), new Vector2(11, 11)), new Rect2(Vector2.Zero, face.KeywordIcons[keyword].GetSize()), new Color(1, 1, 1, blend));
		}
		// Repeating the first point closes the outline.
		var outline = quad.Append(quad[0]).ToArray();
		// Used dice are dimmed, and the red unavailable tint applies only to dice not yet used.
		if (die.Used) DrawColoredPolygon(quad, new Color(0, 0, 0, .55f));
		else if (die.Unavailable) DrawColoredPolygon(quad, new Color(.6f, .1f, .1f, .45f));
		if (die.Kept) DrawPolyline(outline, new Color("e0c04a"), 2);
		if (index == _selectedHero) DrawPolyline(outline, Colors.White, 3);
	}

	private void DrawTexture(Texture2D texture, Rect2 rect) => DrawTextureRectRegion(texture, rect, new Rect2(Vector2.Zero, texture.GetSize()));

	/// <summary>The hover hint beside the pointer.</summary>
	private void DrawHoverHint()
	{
		if (_hoverHint.Length == 0) return;
		var lines = _hoverHint.Split('\n');
		// The box sits 14 px from the pointer; its width is the widest line plus 8 px and its
		// height is 16 px per line plus 6, so two lines make a box 38 px tall.
		var box = new Rect2(_tableHoverPoint + new Vector2(14, 14), new Vector2(lines.Max(line => _font.GetStringSize(line, HorizontalAlignment.Left, -1, 12).X) + 8, lines.Length * 16 + 6));
		DrawRect(box, new Color(0, 0, 0, .8f));
		for (int line = 0; line < lines.Length; line++) DrawString(_font, box.Position + new Vector2(4, 16 + line * 16), lines[line], HorizontalAlignment.Left, -1, 12);
	}
}
