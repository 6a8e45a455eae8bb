/*
 * Turns small JSON payloads into a static read model for a fishing HUD. Observe validates a
 * fishing payload and either replaces or clears the shared Current snapshot.
 * ObserveBoatDiagnostics maps a boat diagnostic state string to Russian status text kept in
 * BoatStatus. Both write static fields without locking, so readers see whichever assignment
 * happened last.
 */
namespace ValviNor;

using System.Text.Json;

/// <summary>Render-safe read model of the current fishing and boat state.</summary>
internal static class FishingHudState {
	/// <summary>Latest known fishing snapshot, or null while fishing is inactive.</summary>
	internal static Snapshot? Current;

	/// <summary>Maps the boat diagnostic state to readable Russian text and updates status.</summary>
	internal static void ObserveBoatDiagnostics(JsonElement data) {
		// A non-object payload, or a missing or non-string state, leaves BoatStatus unchanged.
		if (data.ValueKind != JsonValueKind.Object ||
			!data.TryGetProperty("state", out var stateElement) ||
			stateElement.ValueKind != JsonValueKind.String) {
			return;
		}
		// Any unrecognised state falls back to the same waiting text as the initial value.
		BoatStatus = stateElement.GetString() switch {
			"vehicle-missing" => "Не найдена связь персонажа с лодкой",
			"scanning" => "Поиск таблички и ID транспорта…",
			"label-missing" => "Табличка груза не найдена в памяти",
			"pool-missing" => "Не найден пул транспорта",
			"pool-ambiguous" => "Неоднозначная привязка транспорта",
			"wrapper-missing" => "Не найдена структура текущей лодки",
			"scan-timeout" => "Поиск превысил время ожидания",
			"label-ambiguous" => "Найдено несколько табличек лодки",
			"ready" => "Груз текущей лодки",
			_ => "Ожидаем данные транспорта персонажа"
		};
	}
	/// <summary>Current boat diagnostic, visible while the boat measurement is still pending.</summary>
	internal static string BoatStatus = "Ожидаем данные транспорта персонажа";

	internal sealed record Snapshot(
		string Rod,
		string Bait,
		string Skill,
		string Category,
		double? ZoneKg,
		long At,
		double? BoatKg = null,
		double? BoatCapacity = null,
		int? BoatId = null,
		bool BoatStale = false,
		int BoatAgeSeconds = 0);

	/// <summary>Applies a small strict JSON payload; an inactive payload clears the snapshot.</summary>
	internal static void Observe(JsonElement data) {
		// Text is cut to at most 120 characters, and a missing or non-string key yields an empty
		// string.
		static string ReadText(JsonElement source, string key) => source.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
			? (value.GetString() ?? "")[..Math.Min(120, (value.GetString() ?? "").Length)]
			: "";
		// Missing, non-numeric, non-finite, negative or above-max values become null; for example,
		// boatKg 150000 gives null.
		static double? ReadNumber(JsonElement source, string key, double max) => source.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number) && double.IsFinite(number) && number >= 0d && number <= max
			? number
			: null;
		if (data.ValueKind != JsonValueKind.Object) return;
		// Anything but a literal JSON true, including the string "true" or the number 1, clears
		// the snapshot.
		if (!data.TryGetProperty("active", out var activeElement) || activeElement.ValueKind != JsonValueKind.True) {
			Current = null;
			return;
		}
		// The zone value gets the same checks as ReadNumber, with a ceiling of ten million.
		var zone = data.TryGetProperty("zoneKg", out var zoneElement) && zoneElement.ValueKind == JsonValueKind.Number && zoneElement.TryGetDouble(out var zoneValue) && double.IsFinite(zoneValue) && zoneValue >= 0d && zoneValue <= 10000000d
			? zoneValue
			: (double?)null;
		var boat = ReadNumber(data, "boatKg", 100000d);
		var boatCapacity = ReadNumber(data, "boatCapacity", 100000d);
		var boatId = ReadNumber(data, "boatId", 1999d);
		// Boat fields are kept only as a set: weight present, capacity positive, and id a whole
		// number from 0 to 1999. A boatId of 12.5 drops all three.
		var boatValid = boat.HasValue && (boatCapacity ?? 0d) > 0d && boatId.HasValue && boatId.Value == Math.Truncate(boatId.Value);
		// Staleness is only reported alongside valid boat data.
		var boatStale = boatValid && data.TryGetProperty("boatStale", out var staleElement) && staleElement.ValueKind == JsonValueKind.True;
		// A missing or invalid age becomes 0, and the int cast truncates fractions, so 4.9 becomes
		// 4.
		var boatAgeSeconds = (int)(ReadNumber(data, "boatAgeSeconds", int.MaxValue) ?? 0d);
		// At stores Environment.TickCount64, the milliseconds since system start, so snapshot age
		// can be measured.
		Current = new Snapshot(
			ReadText(data, "rod"),
			ReadText(data, "bait"),
			ReadText(data, "skill"),
			ReadText(data, "category"),
			zone,
			Environment.TickCount64,
			boatValid ? boat : null,
			boatValid ? boatCapacity : null,
			boatValid ? (int)boatId!.Value : null,
			boatStale,
			boatAgeSeconds);
	}
}
