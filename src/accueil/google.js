// Habillage des pages de Google aux couleurs de l'accent : window.__GARVADEX_ACCENT est posé juste avant.
(() => {
  if (!/(^|\.)google\.[a-z.]+$/.test(location.hostname) || !window.__GARVADEX_ACCENT) return;
  const a = window.__GARVADEX_ACCENT;
  const style = document.createElement("style");
  style.textContent = `:root { --garvadex-acc: rgb(${a.acc}); --garvadex-hi: rgb(${a.hi}); --garvadex-lo: rgb(${a.lo}); }
    a:link, a:visited h3 { color: var(--garvadex-hi) !important; }
    button[type=submit], input[type=submit] { background: var(--garvadex-acc) !important; border-color: var(--garvadex-lo) !important; }
    ::selection { background: var(--garvadex-lo); }`;
  document.addEventListener("DOMContentLoaded", () => document.head.appendChild(style));
})();
