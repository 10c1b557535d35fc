/*
 * Decides which container, if any, the chest preview should describe. A hovered object resolves to
 * a Container on itself or a parent. That container must have no network view or a valid one, must
 * have an inventory and must belong to a player-placed piece, and the result is kept in Current.
 * CanPreview also runs the game's own access check for a given player. Non-public game fields and
 * methods are reached through Harmony accessors that are built once.
 */
using HarmonyLib;
using UnityEngine;

namespace ChestPreview
{
    internal static class ChestTarget
    {
        internal static Container Current { get; private set; }

        /// <summary>
        /// Open-instance delegate to Container.CheckAccess(long), bound once so that each call
        /// skips reflection.
        /// </summary>
        private static readonly System.Func<Container, long, bool> ContainerCheckAccess =
            AccessTools.MethodDelegate<System.Func<Container, long, bool>>(
                AccessTools.Method(typeof(Container), nameof(Container.CheckAccess), new[] { typeof(long) }));

        internal static readonly AccessTools.FieldRef<Container, ZNetView> ContainerNView =
            AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");

        internal static readonly AccessTools.FieldRef<Container, Piece> ContainerPiece =
            AccessTools.FieldRefAccess<Container, Piece>("m_piece");

        internal static void SetFromHoverObject(GameObject hover)
        {
            Current = ResolveContainer(hover);
        }

        internal static void Clear()
        {
            Current = null;
        }

        /// <summary>
        /// Any failed step yields null, so Current becomes null whenever the hover target is not a
        /// previewable chest.
        /// </summary>
        internal static Container ResolveContainer(GameObject hover)
        {
            if (hover == null)
            {
                return null;
            }

            Container container = hover.GetComponentInParent<Container>();
            if (container == null || !IsValidContainer(container))
            {
                return null;
            }

            if (!ShouldShow(container))
            {
                return null;
            }

            return container;
        }

        internal static bool IsValidContainer(Container container)
        {
            if (container == null)
            {
                return false;
            }

            // A container with no network view is still accepted. Only one whose view exists but
            // is no longer valid is rejected.
            ZNetView nview = ContainerNView(container);
            if (nview != null && !nview.IsValid())
            {
                return false;
            }

            return container.GetInventory() != null;
        }

        internal static bool IsPlayerPlaced(Container container)
        {
            if (container == null)
            {
                return false;
            }

            // The piece is looked up in the cached field first, then on the same object, then on
            // its parents. A container with no piece at all is not treated as player placed.
            Piece piece = ContainerPiece(container);
            if (piece == null)
            {
                piece = container.GetComponent<Piece>();
            }

            if (piece == null)
            {
                piece = container.GetComponentInParent<Piece>();
            }

            return piece != null && piece.IsPlacedByPlayer();
        }

        internal static bool ShouldShow(Container container)
        {
            return IsPlayerPlaced(container);
        }

        internal static bool CanPreview(Container container, Player player)
        {
            if (container == null || player == null)
            {
                return false;
            }

            if (!IsValidContainer(container))
            {
                return false;
            }

            if (!ShouldShow(container))
            {
                return false;
            }

            // Any exception from the access check counts as denied access instead of propagating
            // to the caller.
            try
            {
                if (!ContainerCheckAccess(container, player.GetPlayerID()))
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

            return true;
        }
    }
}
