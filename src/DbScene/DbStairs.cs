using static DbScene.Utils;
using System.Collections.Generic;
using System;
using UnityEngine;

using XMLMiniReader;
using XMLNode = XMLMiniReader.XMLNode;

namespace DbScene
{
    public class DbStairs: DbItemBase
    {
        // Fields
        readonly bool m_goesUp;

        // Cached info
        float m_rotation;
        Vector2 m_pos;
        float m_elevation; // cache this as it is floor-dependent
        float m_zLevel; // zLevel this elevation was calculated against

        List<List<Vector2>> m_origCutterSurfaces; // maintain the original for recalcs

        bool m_showLeftRailing = true;
        bool m_showRightRailing = true;

        // per floor cache
        List<List<Vector2>> m_worldCoordCutterSurfaces; // punch patterns (since this is a 2D model)

        List<TessPlane> m_planes = new List<TessPlane>();

        // Properties
        public bool GoesUp { get { return m_goesUp; } }
        public bool IsFloorToCeiling { get; private set; }
        public bool IsFlipped { get; private set; }
        public Vector2 StairHead { get; private set; }
        /// <summary>
        /// in world space coordinates
        /// </summary>
        public List<List<Vector2>> CutterSurfaces
        {
            get
            {
                // This is filled only by TransformDependentPreparations. Reading it earlier
                // throws.
                if( m_worldCoordCutterSurfaces == null )
                {
                    throw new InvalidOperationException( "CutterSurfaces has not been defined yet." );
                }
                return m_worldCoordCutterSurfaces;
            }
        }

        protected new DbLevel TheParent { get { return (DbLevel)base.TheParent; } }

        // Constructor
        public DbStairs( DbLevel dbParent, bool goesUp )
        : base( dbParent )
        {
            m_goesUp = goesUp;

            AddMeshCollider = true;
        }

        public override bool IsFixture()
        {
            return true;
        }

        public bool IsInside( Vector2 p )
        {
            // Only going-up stairs report hits. Going-down stairs always return false.
            if( !m_goesUp )
            {
                return false;
            }

            return Utils.IsPointInsideRotatedRectangle( p, m_pos, new Vector2( ScaledWidth, ScaledDepth ), m_rotation );
        }

        public override string ToString()
        {
            return base.ToString() + ", GoesUp = " + GoesUp;
        }

        public override bool CreateClones( GameObject asset )
        {
            GameObject go = CloneAndAdd( asset, MainTransform );

            if( go == null )
            {
                return false;    // asset was not found
            }

            // handle selectively turning off one or both of the railings
            //  at this time, assumption is that the origin is the handedness of stairs
            if( !m_showLeftRailing || !m_showRightRailing )
            {
                foreach( Transform childT in go.transform )
                {
                    // Swapping the stairs mirrors the model, so the child named railing_left
                    // becomes the right-hand rail. The names are swapped here to match what the
                    // viewer sees.
                    bool leftRail = ( childT.name.StartsWith( "railing_left" ) && !IsFlipped ) ||
                                    ( childT.name.StartsWith( "railing_right" ) && IsFlipped );
                    bool rightRail = ( childT.name.StartsWith( "railing_right" ) && !IsFlipped ) ||
                                     ( childT.name.StartsWith( "railing_left" ) && IsFlipped );

                    if( ( !m_showLeftRailing && leftRail ) ||
                        ( !m_showRightRailing && rightRail ) )
                    {
                        // Destroy is deferred to the end of the frame, so removing children while
                        // looping over the transform does not break the loop.
                        GameObject.Destroy( childT.gameObject );
                    }
                }
            }

            return true;
        }

        protected override void TransformDependentPreparations()
        {
            base.TransformDependentPreparations();

            // cache the end of the stairs
            StairHead =
                MainTransform.TransformPoint( new Vector3( -Width / 2 + 10 * OneCentimeter, 0.0f,
                                                           -Depth / 2 + 10 * OneCentimeter ) ).SwapYZ();

            DbZone zone = TheParent.FindZone( StairHead );
            // The zone lookup can miss, and then the floor height falls back to 0.
            SetZLevel( zone != null ? zone.FloorHeight : 0.0f );
            // The z-level must be set before SetTransform, because SetZLevel changes m_elevation
            // and may change ScaledSize, and both feed the transform.
            SetTransform();

            float w = PunchWidth;
            float d = PunchDepth;

            // Cutter surfaces parsed from item info take priority. Without them, a rectangle the
            // size of the punch, centred on the origin, is used and then kept for later recalcs.
            if( m_origCutterSurfaces == null )
            {
                // null means use object size
                m_origCutterSurfaces = new List<List<Vector2>>( 1 );
                m_origCutterSurfaces.Add( new List<Vector2>( 4 ) );
                m_origCutterSurfaces[0].Add( new Vector2( -w / 2, -d / 2 ) );
                m_origCutterSurfaces[0].Add( new Vector2( -w / 2, d / 2 ) );
                m_origCutterSurfaces[0].Add( new Vector2( w / 2, d / 2 ) );
                m_origCutterSurfaces[0].Add( new Vector2( w / 2, -d / 2 ) );
            }

            // transform the punch coordinates to world space (since these are 2D surfaces)
            m_worldCoordCutterSurfaces = new List<List<Vector2>>( m_origCutterSurfaces.Count );
            foreach( List<Vector2> lst in m_origCutterSurfaces )
            {
                m_worldCoordCutterSurfaces.Add( new List<Vector2>( lst.Count ) );
                foreach( Vector2 v in lst )
                {
                    m_worldCoordCutterSurfaces[ m_worldCoordCutterSurfaces.Count - 1].Add(
                        MainTransform.TransformPoint( new Vector3( v.x, 0.0f, v.y ) ).SwapYZ()
                    );
                }
            }

            // create a box around the stairs (only if stairs don't go out of this zone)
            m_planes.Clear();
            if( !m_goesUp )
            {
                // create the box for the stair area.  there are 3 surfaces that need
                //  parallax scaling --
                //      the 4 sides and one each for the ceiling and floor.  the floor/
                //      ceiling of the stair box is scaled to match the punch pattern
                //      so that we can see the stairs from both directions.
                //      also make the strip be UV'ed relative to itself rather than some global.
                //      this is done by passing a non-zero UV coordinate
                float stripHeight = PunchHeight - DbZone.FloorThickness;

                MaterialUsageBase floorMat = zone != null ? zone.FloorMaterial : ColorUsage.FLOOR;
                MaterialUsageBase wallMat = zone != null ? zone.WallMaterial : ColorUsage.WALL;

                bool isMerged = false; // when merged, we are responsible for the impossible task
                                       // of creating a single large lightmap for the entire building
                                       // and un-hosing the lightmap UVs to match!!

                // stairbox
                m_planes.Add( new TessPlane( create2DSurf( w, d ), "stairbox", "boxfloor_stair",
                                             new Vector3( 90.0f, 0.0f, 0.0f ), Vector3.zero, floorMat, Vector2.zero, null, isMerged,
                                             false ) ); //ceiling
                m_planes.Add( new TessPlane( create2DSurf( d, stripHeight ), "stairbox", "boxwest_stair",
                                             new Vector3( 0.0f, 90.0f, 0.0f ), new Vector3( w / 2, stripHeight / 2, 0.0f ), wallMat,
                                             Vector2.zero, null, isMerged, false ) ); // west
                m_planes.Add( new TessPlane( create2DSurf( d, stripHeight ), "stairbox", "boxeast_stair",
                                             new Vector3( 0.0f, 270.0f, 0.0f ), new Vector3( -w / 2, stripHeight / 2, 0.0f ), wallMat,
                                             Vector2.zero, null, isMerged, false ) ); // east
                m_planes.Add( new TessPlane( create2DSurf( w, stripHeight ), "stairbox", "boxnorth_stair",
                                             new Vector3( 0.0f, 0.0f, 0.0f ), new Vector3( 0.0f, stripHeight / 2, d / 2 ), wallMat,
                                             Vector2.zero, null, isMerged, false ) ); // north
                m_planes.Add( new TessPlane( create2DSurf( w, stripHeight ), "stairbox", "boxsouth_stair",
                                             new Vector3( 0.0f, 180.0f, 0.0f ), new Vector3( 0.0f, stripHeight / 2, -d / 2 ), wallMat,
                                             Vector2.zero, null, isMerged, false ) ); // south

                int surfNum = 0;
                foreach( List<Vector2> oneSurf in m_origCutterSurfaces )
                {
                    // The sign of the polygon area gives its winding, so the strip normals always
                    // point the same way relative to the cutter, whatever order its points were
                    // written in.
                    int multiplier = Utils.CalculateArea( oneSurf ) > 0 ? 1 : -1;

                    for( int curIdx = 0; curIdx < oneSurf.Count; ++curIdx )
                    {
                        Vector3 pt1 = ( (Vector3)oneSurf[ curIdx ] ).SwapYZ();
                        // The modulo closes the loop, so the last point joins back to the first
                        // and every edge of the cutter gets a strip.
                        Vector3 pt2 = ( (Vector3)oneSurf[ ( curIdx + 1 ) % oneSurf.Count ] ).SwapYZ();

                        List<Vector3> edgeVtx = new List<Vector3>( 4 );  // 4 verts in a square
                        // Each strip is one floor thickness tall and sits just under PunchHeight,
                        // so it fills the edge of the cut through the floor slab.
                        edgeVtx.Add( pt1 + Vector3.up * PunchHeight );
                        edgeVtx.Add( pt2 + Vector3.up * PunchHeight );
                        edgeVtx.Add( pt2 + Vector3.up * ( PunchHeight - DbZone.FloorThickness ) );
                        edgeVtx.Add( pt1 + Vector3.up * ( PunchHeight - DbZone.FloorThickness ) );

                        // orthogonal to line between pt1 and pt2 AND to stairbox normal
                        Vector3 dir = ( pt2 - pt1 );
                        // Rotating the edge direction 90 degrees in XZ gives a horizontal normal
                        // for this strip, and the multiplier flips it for polygons wound the other
                        // way.
                        Vector3 ortho = multiplier * new Vector3( -dir.z, 0.0f, dir.x );

                        m_planes.Add( new TessPlane( edgeVtx,
                                                     ortho,
                                                     "stairboxstrip",
                                                     "cutter" + surfNum + "_stairstrip" + curIdx,
                                                     ColorUsage.STRIP,
                                                     Vector2.zero, null, false ) );
                    }

                    surfNum++;
                }
            }
        }

        protected override Vector3 GetScale()
        {
            // A zero in either the scaled or the base size falls back to scale 1, which avoids
            // dividing by zero.
            float xScale = ( ScaledWidth == 0 || Width == 0 ? 1.0f : ScaledWidth / Width );
            float yScale = ( ScaledDepth == 0 || Depth == 0 ? 1.0f : ScaledDepth / Depth );
            float zScale = ( ScaledHeight == 0 || Height == 0 ? 1.0f : ScaledHeight / Height );

            // Flipping is done with a negative X scale, which mirrors the whole model, railings
            // included.
            if( IsFlipped )
            {
                xScale = -xScale;
            }

            // Scale is stored as width, height, depth. Plan depth goes on Unity's Z axis and
            // height goes on Y.
            return new Vector3( xScale, zScale, yScale );
        }

        protected override float GetRotation()
        {
            return m_rotation;
        }

        protected override Vector3 GetPosition()
        {
            return new Vector3( m_pos.x, m_elevation, m_pos.y );
        }

        protected override void ExtractData( XMLNode stairs )
        {
            base.ExtractData( stairs );

            // placement
            XMLNode stairPlacementNode = stairs.GetNode( "PLACEMENT>0" );
            ExtractReplaceableMaterials( stairs );

            // The hinge counts as flipped only when its value is exactly "left".
            IsFlipped = ( stairPlacementNode.GetValue( "HINGE>0>_text" ) == "left" );
            // The railings stay shown unless the value is exactly "false". A missing node means
            // shown.
            m_showLeftRailing = ( stairPlacementNode.GetValue( "SHOW_LEFT_RAILING>0>_text" ) ?? "true" ) != "false";
            m_showRightRailing = ( stairPlacementNode.GetValue( "SHOW_RIGHT_RAILING>0>_text" ) ?? "true" ) != "false";
            IsFloorToCeiling = stairPlacementNode.GetValue( "IS_FLOOR_TO_CEILING>0>_text" ) == "true";

            XMLNode posN = stairPlacementNode.GetNode( "POSITION>0" );
            // The plan's rotation sign is reversed to match Unity's rotation direction. A missing
            // rotation is read as 0. Convert.ToInt16 throws on a fractional value or one outside
            // the short range.
            m_rotation = -Convert.ToInt16( posN.GetValue( "ROTATION>0>_text" ) ?? "0" );

            // The X and Y position values are required. A missing value gives 0 and bad text
            // throws.
            float posX = Convert.ToSingle( posN.GetValue( "POINT>0>X>0>_text" ) ) * DbBase.ScaleFactor;
            float posY = Convert.ToSingle( posN.GetValue( "POINT>0>Y>0>_text" ) ) * DbBase.ScaleFactor;
            m_pos = new Vector2( posX, posY );

            String elevationStr = stairPlacementNode.GetValue( "ELEVATION>0>_text" );
            // With no elevation given, DefaultElevation is used. For going-down stairs, SetZLevel
            // later replaces this value entirely.
            m_elevation = elevationStr != null ? Convert.ToSingle( elevationStr ) * DbBase.ScaleFactor : DefaultElevation;
        }

        protected override void ExtractAdditionalItemInfo( XMLNode node )
        {
            m_origCutterSurfaces = new List<List<Vector2>>();
            Utils.Parse2dCutterXml( node, "X", "Y", ref m_origCutterSurfaces );

            // use the default punch if no cutter surfaces
            if( m_origCutterSurfaces.Count == 0 )
            {
                // An empty list is turned back into null, so TransformDependentPreparations builds
                // the default rectangle from the punch size.
                m_origCutterSurfaces = null;
            }
        }

        protected override string ReadKey( XMLNode stairs )
        {
            return stairs.GetValue( "ITEM_KEY>0>_text" );
        }

        protected override string ReadTimeStamp( XMLNode stairs )
        {
            return stairs.GetValue( "ITEM_TS>0>_text" );
        }

        protected override Vector3 ReadScaledSize( XMLNode stairs )
        {
            XMLNode stairPlacementNode = stairs.GetNode( "PLACEMENT>0" );
            float xSize = Convert.ToSingle( stairPlacementNode.GetValue( "SCALED_WIDTH>0>_text" ) ?? "0" ) * DbBase.ScaleFactor;
            float ySize = Convert.ToSingle( stairPlacementNode.GetValue( "SCALED_LENGTH>0>_text" ) ?? "0" ) * DbBase.ScaleFactor;
            float zSize = Convert.ToSingle( stairPlacementNode.GetValue( "SCALED_HEIGHT>0>_text" ) ?? "0" ) * DbBase.ScaleFactor;
            // The Y and Z parts are swapped to match GetScale: the plan's length becomes depth on
            // Unity's Z axis.
            return new Vector3( xSize, zSize, ySize );
        }

        protected override String GetTransformName( String origName )
        {
            return base.GetTransformName( origName ) + "_Stairs";
        }

        protected override int GetPreparationOrder()
        {
            // The preparation order puts stairs third. The floor zones must already exist so
            // FindZone can give a floor height.
            return (int)PreparationOrder.DbStairs;
        }

        protected override void CreateMesh()
        {
            // The stairbox and strip planes are filled only for going-down stairs, so going-up
            // stairs create no extra mesh here.
            foreach( TessPlane tp in m_planes )
            {
                tp.CreateMeshAndAdd( MainTransform, false );
            }
        }

        void SetZLevel( float zLevel )
        {
            // The delta is taken against the previous zLevel, which starts at 0, so the first call
            // moves going-up stairs by the whole floor height and later calls by only the change.
            float deltaZ = zLevel - m_zLevel;
            m_zLevel = zLevel;

            float defaultCeilingHt = TheParent.DefaultCeilingHeight;

            // originally (uh..."back-in-the-day"), the stairs didn't "go up" -- they modified an
            //  existing stair set, called upOrDown.  but now we are only handling "upward" stairs,
            //  so just a special case is generated when the stairs are to go from floor-to-ceiling,
            //  when in reality, in the actual apt they "come down" from the ceiling.
            //  In that case they are floor-to-ceil and they mean something from the compiler's
            //  perspective that is important, but when we're here -- rendering stairs -- there is
            //  no notion of "down" stairs, only "up".  ok!?!
            if( GoesUp )
            {
                // careful about changing _elevation -- it is used in the
                //  intersect test -- but we need to keep track in real time.
                //  since WE set the current elevation, add the delta to it
                //  rather than calling CalcCeilingHeight (which gives an
                //  absolute height).  seems strange to scale the stairs to
                //  be "upside down" in essence to meet the ceiling, but that
                //  is what Reconstruct does and what this is trying to mimic

                m_elevation += deltaZ;

                if( IsFloorToCeiling )
                {
                    // Floor-to-ceiling stairs stretch their height to fill the space up to the
                    // default ceiling. Example: ceiling 2.5, elevation 0, Height 3, PunchHeight 3
                    // gives a scaled height of 2.5.
                    float defaultSpace = defaultCeilingHt - m_elevation;
                    ScaledSize = new Vector3( ScaledWidth, defaultSpace * Height / PunchHeight, ScaledDepth );
                }
            }
            else
            {
                // readjust the scale so the stairs head direction ends at the floor height
                // (trap doors that go down take on the zlevel of the floor below ...)

                // this shifts the origin to the bottom of the stairs.  a bit weird, but let the scaling
                //  change this, so that floor-to-ceiling "upside down" stairs are the same as a ceiling-down stair
                //  (on the fly)
                m_elevation = m_zLevel - PunchHeight * ScaledHeight / Height;
            }
        }

        List<Vector2> create2DSurf( float w, float d )
        {
            List<Vector2> ret = new List<Vector2>();
            // The corners run clockwise when seen from +Y in XZ space. Keep this order, since the
            // stairbox planes rely on it.
            ret.Add( new Vector2( -w / 2, -d / 2 ) );
            ret.Add( new Vector2( w / 2, -d / 2 ) );
            ret.Add( new Vector2( w / 2, d / 2 ) );
            ret.Add( new Vector2( -w / 2, d / 2 ) );
            return ret;

        }
    }
}
