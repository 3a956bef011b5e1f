using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace TacticsGame.UI
{
	/// <summary>
	/// The battle HUD's combat log: one line per event in the <c>combat-log-scroll</c> view,
	/// newest at the bottom, oldest dropped past <see cref="MaxEntries"/>.
	/// </summary>
	public class CombatLog : MonoBehaviour
	{
		/// <summary>Most lines kept.</summary>
		public const int MaxEntries = 50;

		/// <summary>The combat log of the battle HUD (null until one exists).</summary>
		public static CombatLog Instance { get; private set; }

		/// <summary>
		/// Text of the kept lines, oldest first. Kept without a view so Initialize can replay it.
		/// </summary>
		private readonly List<string> _lines = new List<string>();
		private readonly Queue<Label> _labels = new Queue<Label>();
		private ScrollView _scroll;

		private void Awake()
		{
			Instance = this;
		}

		private void OnDestroy()
		{
			// Only the current instance clears the static, so destroying an older log cannot null
			// a newer one.
			if (Instance == this)
			{
				Instance = null;
			}
		}

		/// <summary>Writes the log into <paramref name="scroll"/> from now on (and shows the lines so far).</summary>
		public void Initialize(ScrollView scroll)
		{
			_scroll = scroll;
			if (_scroll == null)
			{
				return;
			}

			// Clearing the view and queue first means a second Initialize replays the lines
			// instead of doubling them.
			_scroll.Clear();
			_labels.Clear();
			foreach (var line in _lines)
			{
				AddLabel(line);
			}
		}

		public void LogCombatStart()
		{
			Append("Combat started!");
		}

		public void LogTurnStart(int turnNumber, string playerName)
		{
			Append($"Turn {turnNumber}: {playerName}");
		}

		public void LogAttack(string attackerName, string targetName, float damage, bool killed)
		{
			string text = $"{attackerName} hits {targetName} for {Mathf.RoundToInt(damage)} damage";
			Append(killed ? text + ", defeating it!" : text + ".");
		}

		public void LogCombatEnd(string winner)
		{
			Append($"Combat over. Winner: {winner}");
		}

		private void Append(string line)
		{
			_lines.Add(line);
			// The 51st line drops the first, so at most 50 lines are replayed.
			if (_lines.Count > MaxEntries)
			{
				_lines.RemoveAt(0);
			}
			Debug.Log($"[CombatLog] {line}");

			if (_scroll != null)
			{
				AddLabel(line);
			}
		}

		private void AddLabel(string line)
		{
			var label = new Label(line);
			label.AddToClassList("combat-log-entry");
			_scroll.Add(label);
			_labels.Enqueue(label);
			while (_labels.Count > MaxEntries)
			{
				_labels.Dequeue().RemoveFromHierarchy();
			}
			// Keeps the newest line in view.
			_scroll.ScrollTo(label);
		}
	}
}
