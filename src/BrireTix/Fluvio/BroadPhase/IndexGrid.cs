/*
 * Files particle positions by integer cell in a hash map, so a sphere query visits only the cells
 * it overlaps. Each proxy ID indexes three parallel arrays: its last given position, whether it is
 * alive, and the cell it is filed under. AddProxy files a proxy at once, but MoveProxy only
 * records the new position. The grid catches up in Rebalance, which the owner calls while isDirty
 * is set, and until then Query sees the old cells. Initialize must run before the other calls,
 * because the cell size comes from the fluid's smoothing distance.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using BrireTix.Fluvio.ObjectModel;

namespace BrireTix.Fluvio.BroadPhase
{
	/// <summary>
	/// Uniform grid broad phase. Cells are the size of the solver's query radius (twice the
	/// smoothing distance); proxy IDs are particle indices.
	/// </summary>
	internal sealed class IndexGrid : IFluidBroadPhase
	{
		/// <summary>
		/// The integer coordinates of a grid cell.
		/// </summary>
		private struct Cell : IEquatable<Cell>
		{
			/// <summary>
			/// Floored cell coordinates, used as the grid's dictionary key, so equality and hashing
			/// compare all three.
			/// </summary>
			public readonly int x, y, z;

			public Cell( int x, int y, int z )
			{
				this.x = x; this.y = y; this.z = z;
			}

			public bool Equals( Cell other )
			{
				return ( x == other.x ) && ( y == other.y ) && ( z == other.z );
			}

			public override int GetHashCode()
			{
				return HashCode.Combine( x, y, z );
			}
		}

		private Fluid m_Fluid;
		private float m_CellSize;
		private Vector3[] m_Positions = new Vector3[ 0 ];
		private bool[] m_Alive = new bool[ 0 ];
		/// <summary>
		/// The cell each ID was last filed under. It can lag behind m_Positions until Rebalance,
		/// and Unfile reads this rather than the position to find the right list.
		/// </summary>
		private Cell[] m_Cells = new Cell[ 0 ];
		/// <summary>
		/// Holds only occupied cells, because Unfile drops a list once it empties.
		/// </summary>
		private readonly Dictionary<Cell, List<int>> m_Grid = new Dictionary<Cell, List<int>>();
		private readonly List<int> m_QueryResult = new List<int>();
		private bool m_IsDirty;
		private long m_Version;

		public event ResetDelegate OnResetObject;

		public FluidBroadPhaseType broadPhaseType
		{
			get{ return FluidBroadPhaseType.IndexGrid; }
		}

		public bool isDirty
		{
			get{ return m_IsDirty; }
		}

		public long version
		{
			get{ return m_Version; }
		}

		public void Initialize( Fluid fluid )
		{
			m_Fluid = fluid;
			m_CellSize = CellSize();
		}

		/// <summary>
		/// Adds a proxy under the lowest free ID.
		/// </summary>
		public int AddProxy( ref Vector3 position )
		{
			// When no slot is dead, the arrays grow by exactly one: alive {true,true} gives ID 2
			// and length 3.
			int id = Array.IndexOf( m_Alive, false );
			if ( id == -1 )
			{
				id = m_Alive.Length;
				SetCapacity( id + 1 );
			}

			m_Alive[ id ] = true;
			m_Positions[ id ] = position;
			File( id );
			m_IsDirty = true;
			return id;
		}

		public void RemoveProxy( int ID )
		{
			// Out-of-range and already dead IDs are ignored, so a second removal does nothing.
			if ( ( ID < 0 ) || ( ID >= m_Alive.Length ) || !m_Alive[ ID ] )
			{
				return;
			}

			Unfile( ID );
			m_Alive[ ID ] = false;
			m_IsDirty = true;
		}

		public void MoveProxy( int ID, ref Vector3 position )
		{
			if ( ( ID < 0 ) || ( ID >= m_Alive.Length ) || !m_Alive[ ID ] )
			{
				return;
			}

			m_Positions[ ID ] = position;
			m_IsDirty = true;
		}

		/// <summary>
		/// Re-files the proxies that moved to another cell and moves the version on.
		/// </summary>
		public void Rebalance()
		{
			float cellSize = CellSize();
			// A changed cell size puts every filed cell out of date, so every live proxy is
			// refiled; otherwise only those whose cell differs.
			bool resize = cellSize != m_CellSize;
			m_CellSize = cellSize;

			for ( int id = 0; id < m_Alive.Length; ++id )
			{
				if ( m_Alive[ id ] && ( resize || !CellOf( m_Positions[ id ] ).Equals( m_Cells[ id ] ) ) )
				{
					Unfile( id );
					File( id );
				}
			}

			m_IsDirty = false;
			++m_Version;
		}

		public void SetCapacity( int count )
		{
			// Live proxies past the new size are unfiled first, so the grid never holds an ID
			// beyond the arrays. Grown slots start dead.
			for ( int id = count; id < m_Alive.Length; ++id )
			{
				RemoveProxy( id );
			}

			Array.Resize( ref m_Positions, count );
			Array.Resize( ref m_Alive, count );
			Array.Resize( ref m_Cells, count );
		}

		/// <summary>
		/// Calls back every proxy, in ID order, filed in the cells that the sphere touches.
		/// </summary>
		public void Query( IFluidTreeQueryCallback callback, ref Vector3 position, float radius )
		{
			// With cell size 0.4, a query at x = 0.3 with radius 0.4 spans x from -0.1 to 0.7,
			// which is cells -1 to 1. The ranges are inclusive, so up to 27 cells are read.
			Cell min = CellOf( position - Vector3.one * radius );
			Cell max = CellOf( position + Vector3.one * radius );

			m_QueryResult.Clear();
			for ( int x = min.x; x <= max.x; ++x )
			{
				for ( int y = min.y; y <= max.y; ++y )
				{
					for ( int z = min.z; z <= max.z; ++z )
					{
						List<int> cell;
						if ( m_Grid.TryGetValue( new Cell( x, y, z ), out cell ) )
						{
							m_QueryResult.AddRange( cell );
						}
					}
				}
			}
			// Candidates are filtered by cell only, not by distance. Sorting makes the order
			// independent of the dictionary, and a callback that returns false stops the walk.
			m_QueryResult.Sort();

			for ( int i = 0; i < m_QueryResult.Count; ++i )
			{
				if ( !callback.FluidTreeQueryCallback( m_QueryResult[ i ] ) )
				{
					return;
				}
			}
		}

		/// <summary>
		/// Draws the occupied cells as GL lines and answers how many there are.
		/// </summary>
		public int DrawDebug( Camera camera )
		{
			GL.Begin( GL.LINES );
			GL.Color( Color.green );
			foreach ( Cell cell in m_Grid.Keys )
			{
				Vector3 min = new Vector3( cell.x, cell.y, cell.z ) * m_CellSize;
				// Four edges along each axis, from the corners picked by the two low bits.
				for ( int corner = 0; corner < 4; ++corner )
				{
					// Corners 0 to 3 give (a, b) of (0,0), (s,0), (0,s) and (s,s), so each cell
					// gets twelve edges.
					float a = ( corner & 1 ) * m_CellSize;
					float b = ( corner >> 1 ) * m_CellSize;
					DrawLine( min + new Vector3( 0f, a, b ), new Vector3( m_CellSize, 0f, 0f ) );
					DrawLine( min + new Vector3( a, 0f, b ), new Vector3( 0f, m_CellSize, 0f ) );
					DrawLine( min + new Vector3( a, b, 0f ), new Vector3( 0f, 0f, m_CellSize ) );
				}
			}
			GL.End();
			return m_Grid.Count;
		}

		private static void DrawLine( Vector3 start, Vector3 direction )
		{
			Vector3 end = start + direction;
			GL.Vertex3( start.x, start.y, start.z );
			GL.Vertex3( end.x, end.y, end.z );
		}

		public void SetDirty()
		{
			m_IsDirty = true;
		}

		public void ResetObject()
		{
			m_Grid.Clear();
			// Positions and filed cells are kept, but with every slot dead they are ignored, and
			// IDs are handed out again from 0.
			Array.Clear( m_Alive, 0, m_Alive.Length );
			m_IsDirty = true;

			if ( OnResetObject != null )
			{
				OnResetObject( this );
			}
		}

		public void Dispose()
		{
			SetCapacity( 0 );
			m_Fluid = null;
		}

		private float CellSize()
		{
			// The 0.0001 floor keeps CellOf from dividing by zero when the smoothing distance is
			// zero or negative. The default 0.2 gives cells of 0.4.
			return Mathf.Max( 2f * m_Fluid.smoothingDistance, 0.0001f );
		}

		private Cell CellOf( Vector3 position )
		{
			// Flooring sends negative coordinates to the lower cell: -0.1 / 0.4 gives cell -1, not
			// 0.
			return new Cell(
				Mathf.FloorToInt( position.x / m_CellSize ),
				Mathf.FloorToInt( position.y / m_CellSize ),
				Mathf.FloorToInt( position.z / m_CellSize ) );
		}

		private void File( int id )
		{
			Cell key = CellOf( m_Positions[ id ] );
			List<int> cell;
			if ( !m_Grid.TryGetValue( key, out cell ) )
			{
				cell = new List<int>();
				m_Grid.Add( key, cell );
			}
			cell.Add( id );
			m_Cells[ id ] = key;
		}

		private void Unfile( int id )
		{
			List<int> cell = m_Grid[ m_Cells[ id ] ];
			cell.Remove( id );
			if ( cell.Count == 0 )
			{
				m_Grid.Remove( m_Cells[ id ] );
			}
		}
	}
}
