// The device bridge the game talks to; AndroidBridge implements it.
public interface INativeBridge
{
	bool initialize();
	float getBattery();
	int getNetwork();
	void receiveBattery(float battery_level);
	void receiveNetwork(string message);
	string getMobileCarrier();
	string getBundleVersion();
	string getApplicationName();
}
