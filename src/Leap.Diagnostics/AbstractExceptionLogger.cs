namespace Leap.Diagnostics
{
	/// <remarks>
	/// AbstractExceptionLogger
	///</remarks>

	public abstract class AbstractExceptionLogger : System.IDisposable, IExceptionLogger
	{
		#region Constructor Methods
        ///<Summary>
        /// Constructor for AbstractExceptionLogger
        ///</summary>
		public AbstractExceptionLogger()
		{
			// Create is abstract and runs from this base constructor, so an override executes
			// before the derived constructor's body and must not rely on state set there.
			Create();
		}
		#endregion

		#region IDisposable Members
        ///<Summary>
        /// Call Destroy on real object to free its resources
        ///</summary>
		void System.IDisposable.Dispose()
		{
			// This is an explicit implementation, so Destroy runs here only through an IDisposable
			// reference or a using block.
			Destroy();
		}
		#endregion

		#region IExceptionLogger Members
        ///<Summary>
        /// Call Create on real object to create its resources
        ///</summary>
        public abstract void Create();

        ///<Summary>
        /// Call Destroy on real object to destroy its resources
        ///</summary>
        public abstract void Destroy();

        ///<Summary>
        /// Call Record on real object to record the ExceptionRecord
        ///</summary>
        public abstract void Record(ExceptionRecord ex);
        #endregion
	}
}
