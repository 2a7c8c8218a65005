namespace UserManagementAPI
{
    /// <summary>
    /// Contains all the operations those are come under the Admin
    /// 
    /// FRS - ZalneRio-AdminManagement & User\2012.09.27_SoftwareRequirementSpecification_V1-10_TLD-Version
    /// Technical Design Document: 2012.10.08_TDD_V1_0_ImplementAdminBackend_Backend
    /// 
    /// </summary>
    
    public interface IAdmin
    {
        #region "Admin Methods"

        /// <summary>
        /// To Register Device once device registered we need i d and black list info.
        /// </summary>
        /// <param name="DeviceUniqueId"></param>
        /// <returns></returns>
        ResultInfo RegisterDevice(string DeviceUniqueId);

        //Check Registered device
        ResultInfo IsItRegisteredDevice(string DeviceUniqueId);

        #endregion

        #region "User Management"

        /// <summary>
        /// Authenticate user baased on the details if any record fount will pass true, false.
        /// </summary>
        /// <param name="EmailId"></param>
        /// <param name="PlainPassword"></param>
        /// <returns></returns>
        ResultInfo CheckIsAuthorizedUser(string EmailId, string PlainPassword, int DeviceId,string DeviceUniqueId);
        #endregion
    }
}
