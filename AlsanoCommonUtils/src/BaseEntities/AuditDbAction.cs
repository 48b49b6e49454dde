/*
 * Lists the kinds of database action an audit record can name, each with an explicit numeric value
 * from 0 to 14.
 */
namespace Alsano.CommonUtils.BaseEntities;

public enum AuditDbAction
{
    Save = 0,
    Update = 1,
    Update_Inc = 2,
    Update_Set = 3,
    Update_Push = 4,
    Update_Min = 5,
    Update_Max = 6,
    Update_Mul = 7,
    Update_Pop = 8,
    Update_AddToSet = 9,
    Update_Rename = 10,
    Update_Pull = 11,
    HardDelete = 12,
    SoftDelete = 13,
    ReplaceOne = 14
}
