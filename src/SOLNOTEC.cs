/*
 * The driver's own source, embedded in its assembly as SOLNOTEC.cs, where
 * SOLNOTECLicenseFiles.driverVersion and licenseRequired read these two lines:
 * @version 1.0.0
 * @requires licence
 */
