/*
 * Records UV storage state around an edit so that it can be undone and redone. Exec snapshots
 * every storage in the list, runs the delegate on that list, then snapshots every storage again.
 * Undo restores the before snapshots from last to first, and Redo restores the after snapshots
 * from first to last.
 */
using Callavo;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Collections.Generic;
using Command = Rhino.Commands.Command;

namespace GaltaLio
{
	/// <summary>
	/// A snapshot is the dictionary that the storage wrote itself into, plus a reference back to
	/// that storage for Restore.
	/// </summary>
	public class UvSnapshot : Rhino.Collections.ArchivableDictionary
	{
		private UvUtils.MeshStorage m_uvstorage;

		public static UvSnapshot CreateSnapshot(UvUtils.MeshStorage uvstorage)
		{
			UvSnapshot memento = new UvSnapshot();
			uvstorage.Write(memento);
			memento.m_uvstorage = uvstorage;
			return memento;
		}

		public void Restore()
		{
			// A snapshot made with the public constructor has no storage, so Restore does nothing
			// for it.
			if (m_uvstorage != null) m_uvstorage.Read(this);
		}
	}

	internal class UvCommandContainer
	{

		private List<UvUtils.MeshStorage> m_processList;
		public UvCommandContainer(List<UvUtils.MeshStorage> processList)
		{
			this.m_processList = processList;
		}

		/// <summary>
		/// Inside this class, Command names this delegate, not the Rhino command alias.
		/// </summary>
		public delegate void Command(List<UvUtils.MeshStorage> storage);

		public void Exec(Command act)
		{
			SaveUndoSnap();

			act(m_processList);

			SaveRedoSnap();
		}

		/// <summary>
		/// These lists only grow. Repeated Exec calls append further snapshots. Redo replays them
		/// in order, so the last snapshot for each storage wins; Undo replays them in reverse, so the first wins.
		/// </summary>
		private List<UvSnapshot> m_mementoBefore = new List<UvSnapshot>();

		private List<UvSnapshot> m_mementoAfter = new List<UvSnapshot>();

		public void SaveUndoSnap()
		{
			foreach (var obj in m_processList)
			{
				var memento = UvSnapshot.CreateSnapshot(obj);
				m_mementoBefore.Add(memento);
			}
		}
		public void SaveRedoSnap()
		{
			foreach (var obj in m_processList)
			{
				var memento = UvSnapshot.CreateSnapshot(obj);
				m_mementoAfter.Add(memento);
			}
		}

		public void Undo()
		{
			for (var i = m_mementoBefore.Count - 1; i >= 0; i--) m_mementoBefore[i].Restore();
		}

		public void Redo()
		{
			for (var i = 0; i < m_mementoAfter.Count; i++) m_mementoAfter[i].Restore();
		}
	}
}
