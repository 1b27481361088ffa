/*
 * Immutable value records describing dice in a tray, each face carrying textures and a text value.
 */
using System.Collections.Generic;
using Godot;

namespace Die.Game;

public sealed record TrayFace(Texture2D Icon, string Value, IReadOnlyList<Texture2D> KeywordIcons);

/// <summary>
/// FaceIndex selects the current face within Faces; updates produce new copies via with.
/// </summary>
public sealed record TrayDie(
	string Id,
	Color Color,
	IReadOnlyList<TrayFace> Faces,
	int FaceIndex,
	bool Alive,
	bool Kept,
	bool Used,
	bool Unavailable);
