// The setup window's side for ui/index.html opened in a browser: answers the page's messages as
// the scenario in the address's hash says, and keeps what the page sent in <html data-sent>.
const scenario = location.hash.slice(1);
const listeners = [];
const reply = data => listeners.forEach(listener => listener({ data: data }));
const click = id => setTimeout(() => document.getElementById(id).click(), 0);
let installs = 0;
window.chrome = { webview: {
  addEventListener: (type, listener) => listeners.push(listener),
  postMessage: message => setTimeout(() => answer(message), 0)
} };

function answer(m) {
  const root = document.documentElement;
  root.dataset.sent = ((root.dataset.sent || "") + " " + m.type + (m.ids ? ":" + m.ids.join(",") : "")).trim();
  if (m.type === "ready") {
    reply({ type: "ready", version: "1.0.0", update: scenario === "update", dryRun: false });
    if (scenario !== "update") click("install");
  }
  if (m.type === "apps") reply({ type: "apps", apps: [] });
  if (m.type === "install") {
    installs++;
    if (scenario === "retry" && installs === 1) { reply({ type: "installed", code: 1603, error: null }); click("retry"); }
    else reply({ type: "installed", code: scenario === "retry" ? 1602 : 0, error: null });
  }
  if (m.type === "hosts") {
    reply({ type: "hosts", hosts: [
      { id: "pr:25.0", name: "Adobe Premiere Pro 2025", app: "premiere", version: "25.0", ready: true, enabled: false, icon: null },
      { id: "pr:24.0", name: "Adobe Premiere Pro 2024", app: "premiere", version: "24.0", ready: false, enabled: false, icon: null }] });
    click("turn-on");
  }
  if (m.type === "enable") reply({ type: "enabled", code: 0, text: "Turned on in " + m.ids.join(", ") });
}
