/*
 * Sixteen pool kinds, numbered from zero in declaration order, so CONVERSATION is 15.
 */
namespace Server76.Logic.World.Managers;

public enum PoolTypes
{
  NPC,
  ITEM,
  ENTITY,
  CELL,
  INSTANCEDINSTANCE,
  INSTANCEDENTITY,
  CAMP,
  STORAGE,
  PEER,
  QUEST,
  SPELL,
  EVENT,
  PROJECTILE,
  TEAM,
  SERVER,
  CONVERSATION,
}
